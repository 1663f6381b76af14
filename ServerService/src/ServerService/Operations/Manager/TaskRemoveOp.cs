/*
 * Removes the task whose id is at command parameter 1 through the service and completes with no
 * result; exceptions are not caught here.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager
{
    class TaskRemoveOp : ManagerHostOpBase
    {
        public TaskRemoveOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            int id = this.GetParameterAt<int>(1);

            this.Service.TaskRemove(id);

            this.RaiseCompleted();
        }
    }
}
