/*
 * Returns one user host group by id. Unlike the session-scoped operations, it reads no session
 * user or host group, so only the decoded id reaches the host groups service.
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
    internal class UserHostGroupGetOp : ClientOpBase
    {
        public UserHostGroupGetOp(IDispatcherCommand cmd)
            : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                // The id is read as an int from argument 1, and a decode failure yields an
                // invalid-parameter reply.
                if (!MessagePackTryReadObject(1, out int id))
                {
                    RaiseInvalidParams("id");
                    return;
                }

                var repo = GetRequiredService<UserHostGroupsService>();
                var retValue = repo.GetUserHostGroupByIdAsync(id).GetAwaiter().GetResult();
                RaiseCompletedWithParam(retValue);
            }
            catch (System.Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
