/*
 * Moves an app through the service using the app id (parameter 1) and the new category id
 * (parameter 2), then completes without a result; exceptions are not caught.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class AppMoveOp : ManagerOpBase
    {
        public AppMoveOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            int appId = this.GetParameterAt<int>(1);
            int newCategoryId = this.GetParameterAt<int>(2);
            this.Service.AppMove(appId, newCategoryId);

            this.RaiseCompleted();
        }
    }
}
