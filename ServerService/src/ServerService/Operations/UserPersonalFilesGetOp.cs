/*
 * Lists personal files for the current session. The user id and host group id are taken from the
 * session on this dispatcher, and the UserPersonalFilesFilter from the command. All three go to
 * the personal files service.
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
    internal class UserPersonalFilesGetOp : ClientOpBase
    {
        public UserPersonalFilesGetOp(IDispatcherCommand cmd)
            : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                // The session lookups come before decoding, so the identity used is the one bound
                // to the dispatcher.
                if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out int userId))
                {
                    ThrowAccessDenied();
                }
                if (!Service.Current.TryGetCurrentSessionHostGroupId(Dispatcher, out int? hostGroupId))
                {
                    ThrowAccessDenied();
                }
                if (!MessagePackTryReadObject(1, out UserPersonalFilesFilter filters))
                {
                    RaiseInvalidParams("filters");
                    return;
                }

                var repo = GetRequiredService<UserPersonalFilesService>();
                // Blocks until the list arrives; exceptions reach the catch unwrapped.
                var retValue = repo.GetUserPersonalFilesAsync(userId, hostGroupId, filters).GetAwaiter().GetResult();
                RaiseCompletedWithParam(retValue);
            }
            catch (System.Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
