/*
 * Reports the fiscal printer's state: it connects to the message's device number, reads the status
 * with GetPrinterStatus and returns it in the Status property of a response message.
 */
using Gizmo.PointOfService;
using Gizmo.PointOfService.Models;
using Gizmo.Companion.Messaging;
using Microsoft.Extensions.Logging;

namespace Gizmo.Companion;

public class FiscalPrinterStatusRequestHandler
: FiscalPrinterRequestHandlerBase<GenericRequest<FiscalPrinterStatusCommandMessage>, ICompanionCommandMessage>
{
    public FiscalPrinterStatusRequestHandler(IPOSFiscalPrinter fiscalPrinter,
                                             ILogger<FiscalPrinterStatusRequestHandler> logger,
                                             IServiceProvider serviceProvider) : base(fiscalPrinter, logger, serviceProvider) {}

    protected override async Task<ICompanionCommandMessage> HandleRequest(GenericRequest<FiscalPrinterStatusCommandMessage> request, CancellationToken cancellationToken)
    {
        await FiscalPrinter.ConnectAsync(request.Message.DeviceNumberOrDefault, cancellationToken);
        // GetPrinterStatus takes no cancellation token, so cancellation here is only passed to
        // ConnectAsync.
        var printerInfo = await FiscalPrinter.GetPrinterStatus();
        return new FiscalPrinterStatusResponseCommandMessage { Status = printerInfo };
    }
}
