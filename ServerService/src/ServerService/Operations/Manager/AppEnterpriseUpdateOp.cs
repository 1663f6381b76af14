/*
 * Updates the AppEnterprise from command parameter 1 through the service, then completes with its
 * Id as it stands after the call; exceptions propagate out of Execute.
 */
using SharedLib.Commands;
using SharedLib;
using Gizmo.DAL.Entities;

namespace ServerService.Operations.Manager
{
    class AppEnterpriseUpdateOp : ManagerOpBase
    {
        public AppEnterpriseUpdateOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            var app = this.GetParameterAt<AppEnterprise>(1);

            this.Service.AppEnterpriseUpdate(app);

            this.RaiseCompleted(app.Id);
        }
    }
}
