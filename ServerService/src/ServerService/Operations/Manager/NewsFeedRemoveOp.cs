/*
 * Removes the news item whose integer id is at command parameter 1 through the service's
 * NewsRemove and completes with no result; any exception, including a failed parameter read, goes
 * to RaiseFailed.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;
using System;

namespace ServerService.Operations.Manager
{
    class NewsFeedRemoveOp : ManagerHostOpBase
    {
        public NewsFeedRemoveOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                this.RaiseStarted();

                int id = this.GetParameterAt<int>(1);

                this.Service.NewsRemove(id);

                this.RaiseCompleted();
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
