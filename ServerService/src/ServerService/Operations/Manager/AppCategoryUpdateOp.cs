/*
 * Passes the AppCategory from command parameter 1 to the service's AppCategoryUpdate and completes
 * with no payload, unlike the add operation, which returns the Id; exceptions are routed to
 * RaiseFailed.
 */
using System;
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class AppCategoryUpdateOp : ManagerHostOpBase
    {
        public AppCategoryUpdateOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                this.RaiseStarted();

                var cat = this.GetParameterAt<AppCategory>(1);

                this.Service.AppCategoryUpdate(cat);

                this.RaiseCompleted();
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
