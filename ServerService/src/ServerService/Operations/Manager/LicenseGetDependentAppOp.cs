/*
 * Calls the service's LicenseGetDependentApp with the integer from command parameter 1 and
 * completes with the returned value; exceptions are not caught here.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class LicenseGetDependentAppOp : ManagerOpBase
    {
        public LicenseGetDependentAppOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            int fileId = this.GetParameterAt<int>(1);

            var lst = this.Service.LicenseGetDependentApp(fileId);

            this.RaiseCompleted(lst);
        }
    }
}
