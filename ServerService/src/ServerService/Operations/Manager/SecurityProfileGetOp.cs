/*
 * Takes no parameters: fetches security profiles from the service and hands them to
 * RaiseCompletedWithParam; any exception from the fetch or the completion call is caught and
 * passed to RaiseFailed.
 */
using Gizmo.DAL.Entities;
using ProtoBuf;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System;

namespace ServerService.Operations.Manager
{
    [ProtoSerialize]
    class SecurityProfileGetOp : ManagerOpBase
    {
        public SecurityProfileGetOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                this.RaiseStarted();

                var lst = this.Service.SecurityProfileGet();

                this.RaiseCompletedWithParam(lst);
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
