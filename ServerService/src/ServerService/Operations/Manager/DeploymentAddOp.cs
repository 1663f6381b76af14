/*
 * Adds the Deployment at command parameter 1 through the service and completes with its Id, read
 * after DeploymentAdd returns; exceptions are not caught.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class DeploymentAddOp : ManagerHostOpBase
    {
        public DeploymentAddOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            var obj = this.GetParameterAt<Deployment>(1);

            this.Service.DeploymentAdd(obj);

            this.RaiseCompleted(obj.Id);
        }
    }
}
