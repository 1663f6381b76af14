/*
 * Removes the feed whose integer id is at command parameter 1 through the service and completes
 * with no result; any exception, including a failed parameter read, is routed to RaiseFailed.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;
using System;

namespace ServerService.Operations.Manager
{
    class FeedRemoveOp : ManagerHostOpBase
    {
        public FeedRemoveOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                this.RaiseStarted();

                int id = this.GetParameterAt<int>(1);

                this.Service.FeedRemove(id);

                this.RaiseCompleted();
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
