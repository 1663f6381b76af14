/*
 * Adds the License at command parameter 1 through the service and completes with its Id, read
 * after LicenseAdd returns; exceptions are not caught.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class LicenseAddOp : ManagerHostOpBase
    {
        public LicenseAddOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            var obj = this.GetParameterAt<License>(1);

            this.Service.LicenseAdd(obj);

            this.RaiseCompleted(obj.Id);
        }
    }
}
