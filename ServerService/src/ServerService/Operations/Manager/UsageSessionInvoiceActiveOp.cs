/*
 * Invoices the usage session whose int id is in parameter 1 through
 * Service.UsageSessionInvoiceActive and completes with the value it returns; exceptions go to
 * RaiseFailed.
 */
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;

namespace ServerService.Operations.Manager;

internal class UsageSessionInvoiceActiveOp : ManagerOpBase
{
    public UsageSessionInvoiceActiveOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();

            var sessionId = GetParameterAt<int>(1);
            var stInvoice = Service.UsageSessionInvoiceActive(sessionId);
            RaiseCompleted(stInvoice);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
