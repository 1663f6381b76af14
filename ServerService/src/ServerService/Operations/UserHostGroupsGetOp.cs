/*
 * Lists user host groups that match a client-supplied filter, with no session lookup. The filter
 * goes to the host groups service unchanged, and its result is the reply.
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
    internal class UserHostGroupsGetOp : ClientOpBase
    {
        public UserHostGroupsGetOp(IDispatcherCommand cmd)
            : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                if (!MessagePackTryReadObject(1, out UserHostGroupsFilter filters))
                {
                    RaiseInvalidParams("filters");
                    return;
                }

                var repo = GetRequiredService<UserHostGroupsService>();
                // Blocks until the list is ready. A faulted task rethrows here and is turned into
                // a failure reply below.
                var retValue = repo.GetUserHostGroupsAsync(filters).GetAwaiter().GetResult();
                RaiseCompletedWithParam(retValue);
            }
            catch (System.Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
