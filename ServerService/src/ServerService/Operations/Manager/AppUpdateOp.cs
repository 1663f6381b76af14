/*
 * Updates the App at command parameter 1 through the service and completes with that same object
 * as it stands after the call; exceptions are not caught.
 */
using Gizmo.DAL.Entities;
using ProtoBuf;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class AppUpdateOp : ManagerOpBase
    {
        public AppUpdateOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            var obj = this.GetParameterAt<App>(1);

            this.Service.AppUpdate(obj);

            this.RaiseCompleted(obj);
        }
    }
}
