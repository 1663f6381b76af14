/*
 * Places an order for a single product for the calling session's user with an optional quantity,
 * and returns the service's result.
 */
using Gizmo.DAL.Entities;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    [ProtoSerialize]
    class ProductOrderPassOp : ClientOpBase
    {
        public ProductOrderPassOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                int userId;
                if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out userId))
                {
                    ThrowAccessDenied();
                }

                int productId;
                // The product id at position 1 is required; an unreadable one ends the op with an
                // invalid "productId" report.
                if (!TryGetParameterAt<int>(1, out productId))
                {
                    RaiseInvalidParams("productId");
                    return;
                }

                int? quantity;
                // Quantity at position 2 is nullable and optional; the call proceeds whether or
                // not it was read.
                TryGetParameterAt<int?>(2, out quantity);

                var result = Service.Current.ProductOrderPass(userId, productId, quantity, 1);
                RaiseCompletedWithParam(result);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
}
