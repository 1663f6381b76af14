/*
 * Records a cash income on the fiscal printer: it connects to the message's device number, passes
 * Message.Amount to CashIncomeAsync and wraps the returned receipt result in a response message.
 */
using Gizmo.PointOfService;
using Gizmo.PointOfService.Models;
using Gizmo.Companion.Messaging;
using Microsoft.Extensions.Logging;

namespace Gizmo.Companion;

public class FiscalPrinterCashIncomeRequest
: FiscalPrinterRequestHandlerBase<GenericRequest<FiscalPrinterCashIncomeCommandMessage>, ICompanionCommandMessage>
{
    public FiscalPrinterCashIncomeRequest(IPOSFiscalPrinter fiscalPrinter, 
                                          ILogger<FiscalPrinterCashIncomeRequest> logger,
                                          IServiceProvider serviceProvider) : base(fiscalPrinter, logger, serviceProvider){}

    /// <summary>
    /// Runs inside the base Handle, which turns fiscal printer exceptions into error responses and
    /// then disconnects if AutoDisconnect is set.
    /// </summary>
    protected override async Task<ICompanionCommandMessage> HandleRequest(GenericRequest<FiscalPrinterCashIncomeCommandMessage> request, CancellationToken cancellationToken)
    {
        await FiscalPrinter.ConnectAsync(request.Message.DeviceNumberOrDefault, cancellationToken);
        FiscalPrinterReceiptResult result = await FiscalPrinter.CashIncomeAsync(request.Message.Amount, cancellationToken);
        return new FiscalPrinterReceiptResponseCommandMessage(result);
    }
}
