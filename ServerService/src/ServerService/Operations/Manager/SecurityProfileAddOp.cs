/*
 * Adds the security profile at command parameter 1 through the service and completes with the
 * whole entity, not just its Id, as it stands after the call; any exception is caught and reported
 * through RaiseFailed.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;
using System;

namespace ServerService.Operations.Manager
{
    class SecurityProfileAddOp : ManagerHostOpBase
    {
        public SecurityProfileAddOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                this.RaiseStarted();

                var sec = this.GetParameterAt<Gizmo.DAL.Entities.SecurityProfile>(1);

                this.Service.SecurityProfileAdd(sec);

                this.RaiseCompleted(sec);
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
