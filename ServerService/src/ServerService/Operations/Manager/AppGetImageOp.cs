/*
 * Fetches the AppImage for the app id at command parameter 1 through the service and completes
 * with whatever value comes back; exceptions are not caught.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class AppGetImageOp : ManagerOpBase
    {
        public AppGetImageOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            int appId = this.GetParameterAt<int>(1);

            AppImage image = this.Service.AppGetImage(appId);

            this.RaiseCompleted(image);
        }
    }
}
