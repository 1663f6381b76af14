/*
 * Passes the License from command parameter 1 to the service's LicenseUpdate and completes with no
 * payload; exceptions propagate out of Execute.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class LicenseUpdateOp : ManagerHostOpBase
    {
        public LicenseUpdateOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            var obj = this.GetParameterAt<License>(1);

            this.Service.LicenseUpdate(obj);

            this.RaiseCompleted();
        }
    }
}
