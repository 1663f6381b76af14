/*
 * Lists executables for the current session. The user id and host group id come from the session
 * and the UserExecutablesFilter comes from argument 1. All three are passed to the executables
 * service, whose result becomes the reply.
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
    internal class UserExecutablesGetOp : ClientOpBase
    {
        public UserExecutablesGetOp(IDispatcherCommand cmd)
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
                // The host group id may be null. Denial depends on whether the lookup succeeds,
                // not on the value it returns.
                if (!Service.Current.TryGetCurrentSessionHostGroupId(Dispatcher, out int? hostGroupId))
                {
                    ThrowAccessDenied();
                }
                // A filter that fails to decode ends the operation with an invalid-parameter reply
                // before the service is resolved.
                if (!MessagePackTryReadObject(1, out UserExecutablesFilter filters))
                {
                    RaiseInvalidParams("filters");
                    return;
                }

                var repo = GetRequiredService<UserExecutablesService>();
                var retValue = repo.GetUserExecutablesAsync(userId, hostGroupId, filters).GetAwaiter().GetResult();
                RaiseCompletedWithParam(retValue);
            }
            catch (System.Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
