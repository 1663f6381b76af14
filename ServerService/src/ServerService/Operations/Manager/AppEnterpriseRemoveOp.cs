/*
 * Removes the AppEnterprise whose id is at command parameter 1 through the service and completes
 * with no result; nothing catches exceptions here, so they leave Execute.
 */
using SharedLib.Commands;
using SharedLib;
using Gizmo.DAL.Entities;

namespace ServerService.Operations.Manager
{
    class AppEnterpriseRemoveOp : ManagerOpBase
    {
        public AppEnterpriseRemoveOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            int id = this.GetParameterAt<int>(1);

            this.Service.AppEnterpriseRemove(id);

            this.RaiseCompleted();
        }
    }
}
