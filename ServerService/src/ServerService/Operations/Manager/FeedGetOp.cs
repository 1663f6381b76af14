/*
 * Takes no parameters: fetches feeds from the service and completes with them through
 * RaiseCompleted; exceptions from the fetch or the completion call are caught and passed to
 * RaiseFailed.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;
using System;

namespace ServerService.Operations.Manager
{
    class FeedGetOp : ManagerHostOpBase
    {
        public FeedGetOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                this.RaiseStarted();

                var items = this.Service.FeedGet();

                this.RaiseCompleted(items);
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
