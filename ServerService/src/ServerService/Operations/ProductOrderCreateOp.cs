/*
 * Creates a product order for the calling session's user from a client order and an optional host
 * group id.
 */
using Gizmo.DAL.Entities;
using Gizmo.Web.Api;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Serilog;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    [ProtoSerialize]
    class ProductOrderCreateOp : ClientOpBase
    {
        public ProductOrderCreateOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                int userId;
                if (!Service.Current.TryGetCurrentSessionUserId(this.Dispatcher, out userId))
                {
                    this.ThrowAccessDenied();
                    return;
                }

                ClientProductOrder productOrder = null;
                // The order at position 1 is required; without it the op reports invalid
                // "productOrder" and stops.
                if (!TryGetParameterAt<ClientProductOrder>(1, out productOrder))
                {
                    RaiseInvalidParams("productOrder");
                    return;
                }

                int? hostGroupId;
                // The host group id at position 2 is optional; the order is created whether or not
                // it was read.
                TryGetParameterAt<int?>(2, out hostGroupId);

                // The service receives the session user id, the order and the host group id, in
                // that order.
                var result = Service.Current.ProductOrderCreate(userId, productOrder, hostGroupId);
                RaiseCompletedWithParam(result);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
}
