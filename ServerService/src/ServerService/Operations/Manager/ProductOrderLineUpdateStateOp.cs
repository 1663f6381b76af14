/*
 * Applies a batch of order line states through Service.ProductOrderLineUpdateState and completes
 * with no result.
 */
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

internal class ProductOrderLineUpdateStateOp : ManagerOpBase
{
    public ProductOrderLineUpdateStateOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            // Without a readable OrderLineState sequence at position 1 it reports invalid states
            // and returns; RaiseStarted is never called in this op.
            if (!TryGetParameterAt<IEnumerable<OrderLineState>>(1, out var states))
            {
                RaiseInvalidParams("states");
                return;
            }

            Service.ProductOrderLineUpdateState(states);
            RaiseCompleted();
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
