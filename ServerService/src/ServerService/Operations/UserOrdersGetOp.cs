/*
 * Lists orders of the current session user, forwarding the session user id and a client-supplied
 * UserOrdersFilter to the orders service. Unlike order creation, it does not look up the host
 * group id.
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
    internal class UserOrdersGetOp : ClientOpBase
    {
        public UserOrdersGetOp(IDispatcherCommand cmd)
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
                // Argument 1 must decode as the orders filter; otherwise the reply names
                // "filters".
                if (!MessagePackTryReadObject(1, out UserOrdersFilter filters))
                {
                    RaiseInvalidParams("filters");
                    return;
                }

                var repo = GetRequiredService<UserOrdersService>();
                // This is a synchronous wait, so faults surface in the catch below.
                var retValue = repo.GetUserOrdersAsync(userId, filters).GetAwaiter().GetResult();
                RaiseCompletedWithParam(retValue);
            }
            catch (System.Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
