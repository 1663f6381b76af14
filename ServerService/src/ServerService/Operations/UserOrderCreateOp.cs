/*
 * Creates an order for the current session user. The session supplies the user id and host group
 * id, the client supplies the UserOrderModelCreate, and the orders service's create result is sent
 * back. The orders service is resolved directly from Service.Current.ServiceProvider rather than
 * through the base class helper.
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
    internal class UserOrderCreateOp : ClientOpBase
    {
        public UserOrderCreateOp(IDispatcherCommand cmd)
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
                if (!Service.Current.TryGetCurrentSessionHostGroupId(Dispatcher, out int? hostGroupId))
                {
                    ThrowAccessDenied();
                }
                // The order model is read only after both session lookups. An undecodable payload
                // is rejected as "userOrderModelCreate".
                if (!MessagePackTryReadObject(1, out UserOrderModelCreate userOrderModelCreate))
                {
                    RaiseInvalidParams("userOrderModelCreate");
                    return;
                }

                // This is the extension method from Microsoft.Extensions.DependencyInjection, so
                // that using directive is needed here.
                var repo = Service.Current.ServiceProvider.GetRequiredService<UserOrdersService>();
                var retValue = repo.CreateUserOrderAsync(userId, hostGroupId, userOrderModelCreate).GetAwaiter().GetResult();
                RaiseCompletedWithParam(retValue);
            }
            catch (System.Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
