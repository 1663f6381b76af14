/*
 * Takes no parameters: fetches tasks from the service and passes them to RaiseCompletedWithParam;
 * any exception during the fetch or the completion call is caught and reported through
 * RaiseFailed.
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
    class TaskGetOp : ManagerOpBase
    {
        public TaskGetOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                this.RaiseStarted();

                var lst = this.Service.TaskGet();

                this.RaiseCompletedWithParam(lst);
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
