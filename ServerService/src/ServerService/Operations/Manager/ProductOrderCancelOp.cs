/*
 * Cancels the product order whose int id is in parameter 1 through Service.ProductOrderCancel and
 * completes with no result.
 */
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

internal class ProductOrderCancelOp : ManagerOpBase
{
    public ProductOrderCancelOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            // RaiseStarted is never called here; a missing id reports invalid orderId and ends
            // before the service call.
            if (!TryGetParameterAt<int>(1, out var orderId))
            {
                RaiseInvalidParams("orderId");
                return;
            }

            Service.ProductOrderCancel(orderId);
            RaiseCompleted();

        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
