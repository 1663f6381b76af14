/*
 * Passes the TaskBase from command parameter 1 to the service's TaskUpdate and completes without a
 * payload; exceptions propagate out of Execute.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager
{
    class TaskUpdateOp : ManagerHostOpBase
    {
        public TaskUpdateOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            var obj = this.GetParameterAt<TaskBase>(1);

            this.Service.TaskUpdate(obj);

            this.RaiseCompleted();
        }
    }
}
