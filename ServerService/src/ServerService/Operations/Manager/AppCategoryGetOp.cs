/*
 * Takes no parameters: fetches the categories the service returns and hands the sequence to
 * RaiseCompletedWithParam; failures in the fetch or in the completion call are caught and passed
 * to RaiseFailed.
 */
using Gizmo.DAL.Entities;
using ProtoBuf;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System;
using System.Collections.Generic;

namespace ServerService.Operations.Manager
{
    [ProtoSerialize]
    class AppCategoryGetOp : ManagerOpBase
    {
        public AppCategoryGetOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                this.RaiseStarted();

                IEnumerable<AppCategory> cats = this.Service.AppCategoryGet();

                this.RaiseCompletedWithParam(cats);
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
