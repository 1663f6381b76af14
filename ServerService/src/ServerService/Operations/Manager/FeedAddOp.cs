/*
 * Adds the Feed at command parameter 1 through the service and completes with its Id, read after
 * FeedAdd returns; any exception, including one while reading the parameter, is caught and
 * reported through RaiseFailed.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;
using System;

namespace ServerService.Operations.Manager
{
    class FeedAddOp : ManagerHostOpBase
    {
        public FeedAddOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                this.RaiseStarted();

                var obj = this.GetParameterAt<Feed>(1);

                this.Service.FeedAdd(obj);

                this.RaiseCompleted(obj.Id);
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
