/*
 * Calls the service's DeploymentGetDependentApp with the deployment id from command parameter 1
 * and completes with whatever comes back; exceptions are not caught here.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class DeploymentGetDependentAppOp : ManagerOpBase
    {
        public DeploymentGetDependentAppOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            int deploymentId = this.GetParameterAt<int>(1);

            var lst = this.Service.DeploymentGetDependentApp(deploymentId);

            this.RaiseCompleted(lst);
        }
    }
}
