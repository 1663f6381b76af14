/*
 * Takes no parameters: asks the service for its app list and completes with it, letting any
 * exception escape Execute.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class AppGetOp : ManagerOpBase
    {
        public AppGetOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            var lst = this.Service.AppGet();

            this.RaiseCompleted(lst);
        }
    }
}
