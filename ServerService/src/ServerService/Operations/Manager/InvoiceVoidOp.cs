/*
 * Voids the entity whose int id is in parameter 1 through Service.InvoiceVoid and completes with
 * no result; RaiseStarted is not called in this op.
 */
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

internal class InvoiceVoidOp : ManagerOpBase
{
    public InvoiceVoidOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            if (!TryGetParameterAt<int>(1, out var entityId))
            {
                RaiseInvalidParams("entityId");
                return;
            }

            // Optional values take defaults: the reason type id at 2 becomes null and the
            // active-session flag at 3 becomes true, while the daily-product flag at 4 is read
            // with GetParameterAt, not a Try form.
            if (!TryGetParameterAt<int?>(2, out var invoiceReasonTypeId))
            {
                invoiceReasonTypeId = null;
            }

            if (!TryGetParameterAt<bool>(3, out var isInvoiceActiveUsageSession))
            {
                isInvoiceActiveUsageSession = true;
            }

            var isDailyProduct = GetParameterAt<bool>(4);

            Service.InvoiceVoid(entityId, invoiceReasonTypeId, isInvoiceActiveUsageSession, isDailyProduct);
            RaiseCompleted();
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
