/*
 * Returns a single application by id for the current session user and host group. The user and
 * host group ids come from the dispatcher's session, not from the command. Only the id is read
 * from the payload, and all three values go to the applications service.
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
    internal class UserApplicationGetOp : ClientOpBase
    {
        public UserApplicationGetOp(IDispatcherCommand cmd)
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
                // This runs after the user check, so both ids are resolved before any argument is
                // decoded. The nullable host group id goes to the service unchanged.
                if (!Service.Current.TryGetCurrentSessionHostGroupId(Dispatcher, out int? hostGroupId))
                {
                    ThrowAccessDenied();
                }
                if (!MessagePackTryReadObject(1, out int id))
                {
                    RaiseInvalidParams("id");
                    return;
                }

                var repo = GetRequiredService<UserApplicationsService>();
                var retValue = repo.GetUserApplicationByIdAsync(userId, hostGroupId, id).GetAwaiter().GetResult();
                RaiseCompletedWithParam(retValue);
            }
            catch (System.Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
