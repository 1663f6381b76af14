/*
 * Fetches one deployment by the integer id at position 1 and returns the service's result.
 */
using Gizmo.DAL.Entities;
using Gizmo.Web.Api;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    [ProtoSerialize]
    class DeploymentGet : ClientOpBase
    {
        public DeploymentGet(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                // An unreadable id ends the op with an invalid "entityId" report before any
                // lookup.
                if (!TryGetParameterAt<int>(1, out var entityId))
                {
                    RaiseInvalidParams("entityId");
                    return;
                }

                var handle = Service.Current.DeploymentGet(entityId);
                RaiseCompletedWithParam(handle);
            }
            catch (Exception e)
            {
                // Any exception from the lookup becomes a failure carrying that exception.
                RaiseFailed(e);
            }
        }
    }
}
