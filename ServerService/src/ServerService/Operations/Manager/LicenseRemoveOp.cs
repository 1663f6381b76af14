/*
 * Removes the license whose id is at command parameter 1 through the service and completes with no
 * result; exceptions are not caught.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class LicenseRemoveOp : ManagerHostOpBase
    {
        public LicenseRemoveOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            int id = this.GetParameterAt<int>(1);

            this.Service.LicenseRemove(id);

            this.RaiseCompleted();
        }
    }
}
