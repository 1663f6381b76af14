/*
 * Passes the Feed at command parameter 1 to the service's FeedUpdate and completes with no
 * payload; any exception during the read, the update or the completion is caught and reported
 * through RaiseFailed.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;
using System;

namespace ServerService.Operations.Manager
{
    class FeedUpdateOp : ManagerHostOpBase
    {
        public FeedUpdateOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                this.RaiseStarted();

                var stat = this.GetParameterAt<Feed>(1);

                this.Service.FeedUpdate(stat);

                this.RaiseCompleted();
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
