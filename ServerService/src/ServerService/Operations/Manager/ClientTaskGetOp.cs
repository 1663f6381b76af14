/*
 * Takes no parameters: fetches client tasks from the service and passes them to
 * RaiseCompletedWithParam, with any exception during the fetch or the completion call caught and
 * reported through RaiseFailed.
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
    class ClientTaskGetOp : ManagerOpBase
    {
        public ClientTaskGetOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                this.RaiseStarted();

                var lst = this.Service.ClientTaskGet();

                this.RaiseCompletedWithParam(lst);
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
