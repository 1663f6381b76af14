/*
 * Fetches refund data for the single invoice whose int id is in parameter 1 and completes with it.
 */
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class InvoiceRefundGetOp : ManagerOpBase
{
    public InvoiceRefundGetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();

            // The id is required: when it can't be read the op reports invalid invoiceId and
            // returns before the service call, after RaiseStarted has already run.
            if (!TryGetParameterAt<int>(1, out var invoiceId))
            {
                RaiseInvalidParams("invoiceId");
                return;
            }

            var obj = Service.InvoiceRefundGet(invoiceId);
            RaiseCompletedWithParam(obj);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
