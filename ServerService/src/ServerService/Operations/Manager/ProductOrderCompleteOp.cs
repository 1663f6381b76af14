/*
 * Completes the product order whose int id is in parameter 1 through Service.ProductOrderComplete,
 * then raises completion with no result.
 */
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

internal class ProductOrderCompleteOp : ManagerOpBase
{
    public ProductOrderCompleteOp(IDispatcherCommand cmd) : base(cmd)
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

            Service.ProductOrderComplete(orderId);
            RaiseCompleted();
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
