/*
 * Looks up one application link by id for the current session's user and host group, and replies
 * with whatever the links service returns. A bad id argument ends with an invalid-parameter reply.
 * Any thrown exception ends with a failure reply.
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
    internal class UserApplicationLinkGetOp : ClientOpBase
    {
        public UserApplicationLinkGetOp(IDispatcherCommand cmd)
            : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out int userId))
                {
                    ThrowAccessDenied();
                }
                if (!Service.Current.TryGetCurrentSessionHostGroupId(Dispatcher, out int? hostGroupId))
                {
                    ThrowAccessDenied();
                }
                // The id is a plain int at argument 1. A payload that does not decode as an int is
                // rejected before the service is resolved.
                if (!MessagePackTryReadObject(1, out int id))
                {
                    RaiseInvalidParams("id");
                    return;
                }

                var repo = GetRequiredService<UserApplicationLinksService>();
                var retValue = repo.GetUserApplicationLinkByIdAsync(userId, hostGroupId, id).GetAwaiter().GetResult();
                RaiseCompletedWithParam(retValue);
            }
            catch (System.Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
