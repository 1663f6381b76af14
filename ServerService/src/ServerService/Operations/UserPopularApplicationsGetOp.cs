/*
 * Serves popular applications for a user session by translating the client's
 * UserPopularApplicationsFilter into a PopularApplicationsFilter. It then queries the same service
 * as the unscoped operation. Only a session user is required; the host group is not looked up.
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
    internal class UserPopularApplicationsGetOp : ClientOpBase
    {
        public UserPopularApplicationsGetOp(IDispatcherCommand cmd)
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
                if (!MessagePackTryReadObject(1, out UserPopularApplicationsFilter filters))
                {
                    RaiseInvalidParams("filters");
                    return;
                }

                var repo = GetRequiredService<PopularApplicationsService>();
                // CurrentUserOnly is nullable. True or null both scope the query to the session
                // user id, and only an explicit false sends a null UserId. Limit and DateFrom are
                // copied unchanged.
                var retValue = repo.GetPopularApplicationsAsync(new PopularApplicationsFilter()
                {
                    UserId = filters.CurrentUserOnly != false ? userId : null,
                    Limit = filters.Limit,
                    DateFrom = filters.DateFrom
                }).GetAwaiter().GetResult();
                RaiseCompletedWithParam(retValue);
            }
            catch (System.Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
