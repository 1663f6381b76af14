/*
 * Reads an App from command parameter 1, passes it to the service's AppAdd, then raises completion
 * carrying that same object; exceptions escape Execute uncaught.
 */
using Gizmo.DAL.Entities;
using ProtoBuf;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class AppAddOp : ManagerOpBase
    {
        public AppAddOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            var obj = this.GetParameterAt<App>(1);

            this.Service.AppAdd(obj);

            this.RaiseCompleted(obj);
        }
    }
}
