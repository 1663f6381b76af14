/*
 * Fetches the execution graph for an application id and returns it to the caller.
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
    class AppExecutionGraphGet : ClientOpBase
    {
        public AppExecutionGraphGet(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                // The id at position 1 must read as an int; otherwise the op reports the invalid
                // parameter "APP_ID" and stops.
                if (!TryGetParameterAt<int>(1, out var entityId))
                {
                    RaiseInvalidParams("APP_ID");
                    return;
                }

                // The same integer is passed to the service as the key for the graph, and the
                // result goes back unchanged.
                var handle = Service.Current.AppExeExecutionGraphGet(entityId);
                RaiseCompletedWithParam(handle);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
}
