/*
 * Calls the service's AppGetGraph with the app id from command parameter 1 and completes with the
 * returned value; with no try/catch, exceptions leave Execute.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager
{
    class AppGetGraphOp : ManagerOpBase
    {
        public AppGetGraphOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            int appId = this.GetParameterAt<int>(1);

            var lst = this.Service.AppGetGraph(appId);

            this.RaiseCompleted(lst);
        }
    }
}
