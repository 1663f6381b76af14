/*
 * Calls the service's AppExeGetWithDeployment with the app id from command parameter 1 and
 * completes with whatever it returns; exceptions are not caught and leave Execute.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager
{
    class AppExeGetWithDeploymentOp : ManagerOpBase
    {
        public AppExeGetWithDeploymentOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            int appId = this.GetParameterAt<int>(1);

            var lst = this.Service.AppExeGetWithDeployment(appId);

            this.RaiseCompleted(lst);
        }
    }
}
