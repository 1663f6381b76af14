/*
 * Renames an app through the service, taking its id from parameter 1 and the new name from
 * parameter 2, then completes with no result; exceptions are not caught here.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class AppRenameOp : ManagerOpBase
    {
        public AppRenameOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            int appId = this.GetParameterAt<int>(1);
            string appName = this.GetParameterAt<string>(2);
            this.Service.AppRename(appId, appName);

            this.RaiseCompleted();
        }
    }
}
