/*
 * Adds the ClientTask from command parameter 1 through the service and completes with its Id, read
 * after ClientTaskAdd returns; exceptions leave Execute uncaught.
 */
using Gizmo.DAL.Entities;
using ProtoBuf;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager
{
    class ClientTaskAddOp : ManagerOpBase
    {
        public ClientTaskAddOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            var task = this.GetParameterAt<ClientTask>(1);

            this.Service.ClientTaskAdd(task);

            this.RaiseCompleted(task.Id);
        }
    }
}
