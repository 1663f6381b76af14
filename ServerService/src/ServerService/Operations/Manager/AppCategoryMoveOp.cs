/*
 * Moves the category whose id is in command parameter 1 to the target category id in parameter 2
 * through the service, then completes without a result; errors go to RaiseFailed.
 */
using System;
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class AppCategoryMoveOp : ManagerHostOpBase
    {
        public AppCategoryMoveOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                this.RaiseStarted();

                int catId = this.GetParameterAt<int>(1);
                // Nullable, so a null target reaches AppCategoryMove unchanged.
                int? targetCatId = this.GetParameterAt<int?>(2);

                this.Service.AppCategoryMove(catId, targetCatId);

                this.RaiseCompleted();
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
