/*
 * Opens a shift on the fiscal printer: it connects with the message's cashier and device number,
 * reads the printer status, opens the shift and returns the status and the shift result together.
 */
using Gizmo.Companion.Messaging;
using Gizmo.PointOfService;
using Gizmo.PointOfService.Models;
using Microsoft.Extensions.Logging;

namespace Gizmo.Companion;

public class FiscalPrinterOpenShiftRequest
: FiscalPrinterRequestHandlerBase<GenericRequest<FiscalPrinterOpenShiftCommandMessage>, ICompanionCommandMessage>
{
    public FiscalPrinterOpenShiftRequest(IPOSFiscalPrinter fiscalPrinter,
                                         ILogger<FiscalPrinterOpenShiftRequest> logger,
                                         IServiceProvider serviceProvider) : base(fiscalPrinter, logger, serviceProvider) {}

    protected override async Task<ICompanionCommandMessage> HandleRequest(GenericRequest<FiscalPrinterOpenShiftCommandMessage> request, CancellationToken cancellationToken)
    {
        await FiscalPrinter.ConnectAsync(request.Message.Cashier, request.Message.DeviceNumberOrDefault, cancellationToken);
        // Status is read before OpenShiftAsync, so the response carries the printer state from
        // before the shift was opened.
        var currentStatus = await FiscalPrinter.GetPrinterStatus();
        FiscalPrinterReceiptResult result = await FiscalPrinter.OpenShiftAsync(cancellationToken);
        return new FiscalPrinterStatusResponseCommandMessage(currentStatus, result);
    }
}
