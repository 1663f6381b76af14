/*
 * Serves a popular-executables query with a client-supplied filter that goes straight to the
 * popular executables service. No session check is made here, so the filter reaches the service
 * exactly as decoded.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using MessagePack;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using Microsoft.Extensions.DependencyInjection;

namespace ServerService.Operations
{
    [MessagePackSerialize]
    internal class PopularExecutablesGetOp : ClientOpBase
    {
        public PopularExecutablesGetOp(IDispatcherCommand cmd)
            : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                // An undecodable argument 1 stops the operation with an invalid-parameter reply.
                if (!MessagePackTryReadObject(1, out PopularExecutablesFilter filters))
                {
                    RaiseInvalidParams("filters");
                    return;
                }

                var repo = GetRequiredService<PopularExecutablesService>();
                // Blocks until the query completes. A fault surfaces as the original exception,
                // which the catch below raises as a failure.
                var retValue = repo.GetPopularExecutablesAsync(filters).GetAwaiter().GetResult();
                RaiseCompletedWithParam(retValue);
            }
            catch (System.Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
