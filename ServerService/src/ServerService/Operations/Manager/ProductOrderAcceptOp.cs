/*
 * Accepts the product order whose int id is in parameter 1 and completes with the value
 * Service.ProductOrderAccept returns as a parameter.
 */
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class ProductOrderAcceptOp : ManagerOpBase
{
    public ProductOrderAcceptOp(IDispatcherCommand cmd) : base(cmd)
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

            var result = Service.ProductOrderAccept(orderId);
            RaiseCompletedWithParam(result);

        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
