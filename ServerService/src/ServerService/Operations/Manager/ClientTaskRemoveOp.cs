/*
 * Removes the client task whose id is at command parameter 1 through the service, then completes
 * without a result; exceptions are not caught and leave Execute.
 */
using Gizmo.DAL.Entities;
using ProtoBuf;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager
{
    class ClientTaskRemoveOp : ManagerHostOpBase
    {
        public ClientTaskRemoveOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            int id = this.GetParameterAt<int>(1);

            this.Service.ClientTaskRemove(id);

            this.RaiseCompleted();
        }
    }
}
