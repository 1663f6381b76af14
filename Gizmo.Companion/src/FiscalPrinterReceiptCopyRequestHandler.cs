/*
 * Reprints an earlier receipt: it connects to the message's device number and asks the printer for
 * a copy of Message.ReceiptNumber.
 */
using Gizmo.PointOfService;
using Gizmo.PointOfService.Models;
using Gizmo.Companion.Messaging;
using Microsoft.Extensions.Logging;

namespace Gizmo.Companion;

public class FiscalPrinterReceiptCopyRequestHandler
    : FiscalPrinterRequestHandlerBase<GenericRequest<FiscalPrinterReceiptCopyCommandMessage>, ICompanionCommandMessage>
{
    public FiscalPrinterReceiptCopyRequestHandler(IPOSFiscalPrinter fiscalPrinter,
                                                  ILogger<FiscalPrinterReceiptCopyRequestHandler> logger,
                                                  IServiceProvider serviceProvider) : base(fiscalPrinter, logger, serviceProvider) { }

    protected override async Task<ICompanionCommandMessage> HandleRequest(GenericRequest<FiscalPrinterReceiptCopyCommandMessage> request, CancellationToken cancellationToken)
    {
        await FiscalPrinter.ConnectAsync(request.Message.DeviceNumberOrDefault, cancellationToken);
        await FiscalPrinter.PrintReceiptCopyAsync(request.Message.ReceiptNumber, cancellationToken);
        // Success is reported with an empty response rather than a receipt result; fiscal printer
        // errors are turned into error responses by the base Handle.
        return EmptyResponseMessage();
    }
}
