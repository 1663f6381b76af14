/*
 * Takes no parameters: fetches licenses from the service and completes with them; exceptions leave
 * Execute before any completion is raised.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class LicenseGetOp : ManagerOpBase
    {
        public LicenseGetOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            var lst = this.Service.LicenseGet();

            this.RaiseCompleted(lst);
        }
    }
}
