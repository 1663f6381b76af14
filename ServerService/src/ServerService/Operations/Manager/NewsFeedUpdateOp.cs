/*
 * Passes the News item at command parameter 1 to the service's NewsUpdate and completes with no
 * payload; any exception during the read, the update or the completion is caught and reported
 * through RaiseFailed.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;
using System;

namespace ServerService.Operations.Manager
{
    class NewsFeedUpdateOp : ManagerHostOpBase
    {
        public NewsFeedUpdateOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                this.RaiseStarted();

                var post = this.GetParameterAt<News>(1);

                this.Service.NewsUpdate(post);

                this.RaiseCompleted();
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
