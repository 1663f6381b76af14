/*
 * Closes the fiscal printer's shift: it connects using the message's cashier and device number,
 * calls CloseShiftAsync and returns the receipt result in a response message.
 */
using Gizmo.PointOfService;
using Gizmo.PointOfService.Models;
using Gizmo.Companion.Messaging;
using Microsoft.Extensions.Logging;

namespace Gizmo.Companion;

public class FiscalPrinterCloseShiftRequest
: FiscalPrinterRequestHandlerBase<GenericRequest<FiscalPrinterCloseShiftCommandMessage>, ICompanionCommandMessage>
{
    public FiscalPrinterCloseShiftRequest(IPOSFiscalPrinter fiscalPrinter,
                                          ILogger<FiscalPrinterCloseShiftRequest> logger,
                                          IServiceProvider serviceProvider) : base(fiscalPrinter, logger, serviceProvider) {}

    protected override async Task<ICompanionCommandMessage> HandleRequest(GenericRequest<FiscalPrinterCloseShiftCommandMessage> request, CancellationToken cancellationToken)
    {
        // Unlike the cash handlers, this uses the ConnectAsync overload that also takes the
        // cashier from the message, before the shift is closed.
        await FiscalPrinter.ConnectAsync(request.Message.Cashier, request.Message.DeviceNumberOrDefault, cancellationToken);
        FiscalPrinterReceiptResult result = await FiscalPrinter.CloseShiftAsync(cancellationToken);
        return new FiscalPrinterReceiptResponseCommandMessage(result);
    }
}
