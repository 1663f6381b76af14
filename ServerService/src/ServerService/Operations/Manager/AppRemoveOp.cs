/*
 * Removes the app whose id is at command parameter 1 through the service and completes with no
 * result; exceptions escape Execute.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class AppRemoveOp : ManagerOpBase
    {
        public AppRemoveOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            int id = this.GetParameterAt<int>(1);

            this.Service.AppRemove(id);

            this.RaiseCompleted();
        }
    }
}
