/*
 * Calls the service's DeploymentGetByAppExe with the appExeId integer from command parameter 1 and
 * completes with the result; exceptions escape Execute uncaught.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager
{
    class DeploymentGetByAppExeOp : ManagerOpBase
    {
        public DeploymentGetByAppExeOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            int appExeId = this.GetParameterAt<int>(1);

            var objs = this.Service.DeploymentGetByAppExe(appExeId);

            this.RaiseCompleted(objs);
        }
    }
}
