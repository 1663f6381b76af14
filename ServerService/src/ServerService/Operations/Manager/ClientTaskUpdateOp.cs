/*
 * Passes the ClientTask from command parameter 1 to the service's ClientTaskUpdate and completes
 * with no payload; nothing here catches exceptions, so they propagate to the caller.
 */
using Gizmo.DAL.Entities;
using ProtoBuf;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager
{
    class ClientTaskUpdateOp : ManagerHostOpBase
    {
        public ClientTaskUpdateOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            var obj = this.GetParameterAt<ClientTask>(1);

            this.Service.ClientTaskUpdate(obj);

            this.RaiseCompleted();
        }
    }
}
