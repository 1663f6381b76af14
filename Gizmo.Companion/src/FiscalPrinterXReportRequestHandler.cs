/*
 * Prints an X report: it connects to the message's device number, calls PrintXReportAsync and
 * reports success with an empty response.
 */
using Gizmo.PointOfService;
using Gizmo.PointOfService.Models;
using Gizmo.Companion.Messaging;
using Microsoft.Extensions.Logging;

namespace Gizmo.Companion;

public class FiscalPrinterXReportRequestHandler
: FiscalPrinterRequestHandlerBase<GenericRequest<FiscalPrinterXReportCommandMessage>, ICompanionCommandMessage>
{
    public FiscalPrinterXReportRequestHandler(IPOSFiscalPrinter fiscalPrinter,
                                              ILogger<FiscalPrinterXReportRequestHandler> logger,
                                              IServiceProvider serviceProvider) : base(fiscalPrinter, logger, serviceProvider) { }

    protected override async Task<ICompanionCommandMessage> HandleRequest(GenericRequest<FiscalPrinterXReportCommandMessage> request, CancellationToken cancellationToken)
    {
        await FiscalPrinter.ConnectAsync(request.Message.DeviceNumberOrDefault, cancellationToken);
        await FiscalPrinter.PrintXReportAsync(cancellationToken);
        // A completed print always returns the same empty message; failures show up only through
        // the base Handle's exception handling.
        return EmptyResponseMessage();
    }
}
