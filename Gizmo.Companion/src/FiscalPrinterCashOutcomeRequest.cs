/*
 * Records a cash outcome on the fiscal printer: it connects to the message's device number, passes
 * Message.Amount to CashOutcomeAsync and returns the receipt result as a
 * FiscalPrinterReceiptResponseCommandMessage.
 */
using Gizmo.PointOfService;
using Gizmo.PointOfService.Models;
using Gizmo.Companion.Messaging;
using Microsoft.Extensions.Logging;

namespace Gizmo.Companion;

public class FiscalPrinterCashOutcomeRequest
: FiscalPrinterRequestHandlerBase<GenericRequest<FiscalPrinterCashOutcomeCommandMessage>, ICompanionCommandMessage>
{
    public FiscalPrinterCashOutcomeRequest(IPOSFiscalPrinter fiscalPrinter, 
                                            ILogger<FiscalPrinterCashOutcomeRequest> logger,
                                            IServiceProvider serviceProvider) : base(fiscalPrinter, logger, serviceProvider){}

    protected override async Task<ICompanionCommandMessage> HandleRequest(GenericRequest<FiscalPrinterCashOutcomeCommandMessage> request, CancellationToken cancellationToken)
    {
        // If connecting throws, CashOutcomeAsync is not called and the base Handle decides whether
        // the exception becomes an error response.
        await FiscalPrinter.ConnectAsync(request.Message.DeviceNumberOrDefault, cancellationToken);
        FiscalPrinterReceiptResult result = await FiscalPrinter.CashOutcomeAsync(request.Message.Amount, cancellationToken);
        return new FiscalPrinterReceiptResponseCommandMessage(result);
    }
}
