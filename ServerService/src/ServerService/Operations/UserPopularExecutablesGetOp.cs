/*
 * Returns popular executables for a user session by mapping the client's filter onto a
 * PopularExecutablesFilter. The user id in that filter is filled in from the session rather than
 * from the payload.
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
    internal class UserPopularExecutablesGetOp : ClientOpBase
    {
        public UserPopularExecutablesGetOp(IDispatcherCommand cmd)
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
                if (!MessagePackTryReadObject(1, out UserPopularExecutablesFilter filters))
                {
                    RaiseInvalidParams("filters");
                    return;
                }

                var repo = GetRequiredService<PopularExecutablesService>();
                // The != false test treats a null CurrentUserOnly like true. With session user 42,
                // null or true give UserId 42, while false gives null. Limit and DateFrom pass
                // through unchanged.
                var retValue = repo.GetPopularExecutablesAsync(new PopularExecutablesFilter()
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
