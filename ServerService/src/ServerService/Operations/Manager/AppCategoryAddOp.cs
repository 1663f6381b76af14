/*
 * Adds the AppCategory at command parameter 1 through the service and completes with its Id, read
 * only after AppCategoryAdd returns; any exception along the way goes to RaiseFailed instead of
 * leaving Execute.
 */
using System;
using Gizmo.DAL.Entities;
using ProtoBuf;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager
{
    class AppCategoryAddOp : ManagerOpBase
    {
        public AppCategoryAddOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                this.RaiseStarted();

                var cat = this.GetParameterAt<AppCategory>(1);

                this.Service.AppCategoryAdd(cat);

                this.RaiseCompleted(cat.Id);
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
