/*
 * Fetches one application category by id for the current session. It passes the session's user id
 * and nullable host group id to the categories service along with the requested id. Both session
 * lookups run before the argument is read, so a valid id does not skip the access checks.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using MessagePack;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    [MessagePackSerialize]
    internal class UserApplicationCategoryGetOp : ClientOpBase
    {
        public UserApplicationCategoryGetOp(IDispatcherCommand cmd)
            : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                // Both lookups must succeed. The host group id is nullable and is forwarded as is.
                if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out int userId))
                {
                    ThrowAccessDenied();
                }
                if (!Service.Current.TryGetCurrentSessionHostGroupId(Dispatcher, out int? hostGroupId))
                {
                    ThrowAccessDenied();
                }
                if (!MessagePackTryReadObject(1, out int id))
                {
                    RaiseInvalidParams("id");
                    return;
                }

                var repo = GetRequiredService<UserApplicationCategoriesService>();
                var retValue = repo.GetUserApplicationCategoryByIdAsync(userId, hostGroupId, id).GetAwaiter().GetResult();
                RaiseCompletedWithParam(retValue);
            }
            catch (System.Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
