/*
 * Lists applications for the current session. It forwards the session's user id, its nullable host
 * group id and a client-supplied UserApplicationsFilter to the applications service. The reply
 * carries the service result as is, while decode failures and exceptions get their own replies.
 */
using Microsoft.Extensions.DependencyInjection;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using MessagePack;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    [MessagePackSerialize]
    internal class UserApplicationsGetOp : ClientOpBase
    {
        public UserApplicationsGetOp(IDispatcherCommand cmd)
            : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                // The user id is taken from the session bound to this dispatcher, not from the
                // payload.
                if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out int userId))
                {
                    ThrowAccessDenied();
                }
                if (!Service.Current.TryGetCurrentSessionHostGroupId(Dispatcher, out int? hostGroupId))
                {
                    ThrowAccessDenied();
                }
                if (!MessagePackTryReadObject(1, out UserApplicationsFilter filters))
                {
                    RaiseInvalidParams("filters");
                    return;
                }

                var repo = GetRequiredService<UserApplicationsService>();
                // GetResult keeps the dispatcher thread waiting and rethrows a fault unwrapped.
                var retValue = repo.GetUserApplicationsAsync(userId, hostGroupId, filters).GetAwaiter().GetResult();
                RaiseCompletedWithParam(retValue);
            }
            catch (System.Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
