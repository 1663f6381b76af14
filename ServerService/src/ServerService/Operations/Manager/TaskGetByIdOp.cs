/*
 * Fetches one task by id through the service and completes with it; when parameter 1 cannot be
 * read as an int, the operation ends through RaiseInvalidParams, and exceptions go to RaiseFailed.
 */
using Gizmo.DAL.Entities;
using ProtoBuf;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System;

namespace ServerService.Operations.Manager
{
    [ProtoSerialize]
    class TaskGetByIdOp : ManagerOpBase
    {
        public TaskGetByIdOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                this.RaiseStarted();

                int entityId;
                if (!this.TryGetParameterAt<int>(1, out entityId))
                {
                    // Return here so that neither TaskGet nor a completion follows the
                    // invalid-parameters report.
                    this.RaiseInvalidParams("entityId");
                    return;
                }

                var cat = this.Service.TaskGet(entityId);

                this.RaiseCompletedWithParam(cat);
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
