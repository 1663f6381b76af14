/*
 * Passes the Deployment from command parameter 1 to the service's DeploymentUpdate, then completes
 * without a payload; exceptions propagate out of Execute.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class DeploymentUpdateOp : ManagerHostOpBase
    {
        public DeploymentUpdateOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            var obj = this.GetParameterAt<Deployment>(1);

            this.Service.DeploymentUpdate(obj);

            this.RaiseCompleted();
        }
    }
}
