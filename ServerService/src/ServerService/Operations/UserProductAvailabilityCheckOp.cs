/*
 * Runs the orders service's availability check for a single order line in the current session. The
 * session gives the user id and host group id, the client gives a UserOrderLineModelCreate, and
 * the check's result becomes the reply. Like order creation, this resolves the orders service from
 * Service.Current.ServiceProvider directly.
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
    internal class UserProductAvailabilityCheckOp : ClientOpBase
    {
        public UserProductAvailabilityCheckOp(IDispatcherCommand cmd)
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
                // A single order line, not a whole order, is read from argument 1. A decode
                // failure names "userOrderLineModelCreate".
                if (!MessagePackTryReadObject(1, out UserOrderLineModelCreate userOrderLineModelCreate))
                {
                    RaiseInvalidParams("userOrderLineModelCreate");
                    return;
                }

                var repo = Service.Current.ServiceProvider.GetRequiredService<UserOrdersService>();
                // Waits synchronously, and a faulted check is reported through RaiseFailed.
                var retValue = repo.UserProductAvailabilityCheckAsync(userId, hostGroupId, userOrderLineModelCreate).GetAwaiter().GetResult();
                RaiseCompletedWithParam(retValue);
            }
            catch (System.Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
