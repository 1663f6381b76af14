/*
 * Adds the TaskBase at command parameter 1 through the service and completes with its Id, read
 * after TaskAdd returns; exceptions are not caught and leave Execute.
 */
using Gizmo.DAL.Entities;
using ProtoBuf;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager
{
    class TaskAddOp : ManagerOpBase
    {
        public TaskAddOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            var task = this.GetParameterAt<TaskBase>(1);

            this.Service.TaskAdd(task);

            this.RaiseCompleted(task.Id);
        }
    }
}
