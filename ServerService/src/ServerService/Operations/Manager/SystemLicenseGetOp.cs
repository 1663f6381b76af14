/*
 * Completes with the information returned by GetInfo on the service's License object; it takes no
 * parameters, skips RaiseStarted and routes exceptions to RaiseFailed.
 */
using System;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class SystemLicenseGetOp : ManagerOpBase
    {
        public SystemLicenseGetOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                var info = this.Service.License.GetInfo();

                this.RaiseCompleted(info);
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
