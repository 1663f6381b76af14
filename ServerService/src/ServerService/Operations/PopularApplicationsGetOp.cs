/*
 * Serves an unscoped popular-applications query. The client supplies the whole filter, which is
 * passed unchanged to the popular applications service, and the result is sent back. No session
 * user is looked up, unlike the user-scoped variant that builds this filter itself.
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
    internal class PopularApplicationsGetOp : ClientOpBase
    {
        public PopularApplicationsGetOp(IDispatcherCommand cmd)
            : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                // Argument 1 must decode as the filter; otherwise invalid parameters are raised
                // and nothing is queried.
                if (!MessagePackTryReadObject(1, out PopularApplicationsFilter filters))
                {
                    RaiseInvalidParams("filters");
                    return;
                }

                var repo = GetRequiredService<PopularApplicationsService>();
                var retValue = repo.GetPopularApplicationsAsync(filters).GetAwaiter().GetResult();
                RaiseCompletedWithParam(retValue);
            }
            catch (System.Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
