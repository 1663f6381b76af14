/*
 * Lists application links for the current session. The session supplies the user id and host group
 * id, and the client supplies a UserApplicationLinksFilter. The links service receives all three
 * and its result is sent back.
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
    internal class UserApplicationLinksGetOp : ClientOpBase
    {
        public UserApplicationLinksGetOp(IDispatcherCommand cmd)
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
                // The filter is decoded only after both session lookups. A malformed filter yields
                // an invalid-parameter reply naming "filters".
                if (!MessagePackTryReadObject(1, out UserApplicationLinksFilter filters))
                {
                    RaiseInvalidParams("filters");
                    return;
                }

                var repo = GetRequiredService<UserApplicationLinksService>();
                // Blocks on the async call; its exceptions reach the catch unwrapped.
                var retValue = repo.GetUserApplicationLinksAsync(userId, hostGroupId, filters).GetAwaiter().GetResult();
                RaiseCompletedWithParam(retValue);
            }
            catch (System.Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
