/*
 * Adds the News item at command parameter 1 through the service's NewsAdd and completes with its
 * Id, read after the call; exceptions are not caught.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class NewsFeedAddOp : ManagerHostOpBase
    {
        public NewsFeedAddOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            var obj = this.GetParameterAt<News>(1);
            
            this.Service.NewsAdd(obj);

            this.RaiseCompleted(obj.Id);
        }
    }
}
