/*
 * Takes no parameters: fetches deployments from the service and completes with them; exceptions
 * are not caught and leave Execute before RaiseCompleted.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class DeploymentGetOp : ManagerOpBase
    {
        public DeploymentGetOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            var lst = this.Service.DeploymentGet();

            this.RaiseCompleted(lst);
        }
    }
}
