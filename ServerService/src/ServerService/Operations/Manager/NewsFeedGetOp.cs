/*
 * Takes no parameters: fetches news items through the service's NewsGet and completes with them;
 * exceptions from the fetch or the completion are caught and reported through RaiseFailed.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;
using System;

namespace ServerService.Operations.Manager
{
    class NewsFeedGetOp : ManagerHostOpBase
    {
        public NewsFeedGetOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                this.RaiseStarted();

                var items = this.Service.NewsGet();

                this.RaiseCompleted(items);
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
