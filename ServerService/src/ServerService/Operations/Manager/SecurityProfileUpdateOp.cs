/*
 * Updates the security profile at command parameter 1 through the service and completes with the
 * entity itself rather than with no payload; any exception is caught and reported through
 * RaiseFailed.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;
using System;

namespace ServerService.Operations.Manager
{
    class SecurityProfileUpdateOp : ManagerHostOpBase
    {
        public SecurityProfileUpdateOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                this.RaiseStarted();

                var sec = this.GetParameterAt<Gizmo.DAL.Entities.SecurityProfile>(1);

                this.Service.SecurityProfileUpdate(sec);

                this.RaiseCompleted(sec);
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
