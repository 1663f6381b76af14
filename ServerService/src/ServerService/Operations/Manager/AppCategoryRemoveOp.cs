/*
 * Removes the category whose integer id sits at command parameter 1 by calling the service, then
 * raises completion with no result; any exception is caught and reported through RaiseFailed
 * rather than rethrown.
 */
using System;
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class AppCategoryRemoveOp : ManagerHostOpBase
    {
        public AppCategoryRemoveOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                this.RaiseStarted();

                int id = this.GetParameterAt<int>(1);

                this.Service.AppCategoryRemove(id);

                this.RaiseCompleted();
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
