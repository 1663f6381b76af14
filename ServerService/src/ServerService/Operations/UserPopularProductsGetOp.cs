/*
 * Returns popular products for a user session. The client filter is rebuilt as a
 * PopularProductsFilter whose user id comes from the session, and that filter is run through the
 * popular products service.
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
    internal class UserPopularProductsGetOp : ClientOpBase
    {
        public UserPopularProductsGetOp(IDispatcherCommand cmd)
            : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                // The session user id is looked up even when the result ends up unscoped, because
                // the lookup happens before CurrentUserOnly is read.
                if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out int userId))
                {
                    ThrowAccessDenied();
                }
                if (!MessagePackTryReadObject(1, out UserPopularProductsFilter filters))
                {
                    RaiseInvalidParams("filters");
                    return;
                }

                var repo = GetRequiredService<PopularProductsService>();
                // Only CurrentUserOnly == false clears UserId; null and true both keep the session
                // user. Limit and DateFrom are copied as given.
                var retValue = repo.GetPopularProductsAsync(new PopularProductsFilter()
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
