/*
 * Removes the deployment whose id is at command parameter 1 through the service and completes with
 * no result; exceptions are not caught.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class DeploymentRemoveOp : ManagerHostOpBase
    {
        public DeploymentRemoveOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            int id = this.GetParameterAt<int>(1);

            this.Service.DeploymentRemove(id);

            this.RaiseCompleted();
        }
    }
}
