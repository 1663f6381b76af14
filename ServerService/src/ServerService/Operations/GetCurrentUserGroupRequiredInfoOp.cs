/*
 * Returns the required-info settings of the user group that the calling session's user belongs to.
 */
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    [MessagePackSerialize]
    class GetCurrentUserGroupRequiredInfoOp : ClientOpBase
    {
        public GetCurrentUserGroupRequiredInfoOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                UserMember user;
                // The session's user entity, not just its id, is fetched because the group id is
                // read from it below.
                if (!Service.Current.TryGetCurrentSessionUser(this.Dispatcher, out user))
                {
                    this.ThrowAccessDenied();
                }

                var usersGroupService = Service.Current.ServiceProvider.GetRequiredService<UserGroupsService>();
                // No ConfigureAwait(false) is applied here; GetResult still blocks until the
                // lookup completes and rethrows its exception for the catch.
                var result = usersGroupService.GetUserGroupRequiredInfoAsync(user.UserGroupId).GetAwaiter().GetResult();
                RaiseCompletedWithParam(result);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
}
