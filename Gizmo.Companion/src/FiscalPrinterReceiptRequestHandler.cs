/*
 * Prints a sales receipt: the cashier on Message.Receipt and the device number are used to
 * connect, then the receipt is passed to PrintReceiptAsync and its result returned in a response
 * message.
 */
using Gizmo.PointOfService;
using Gizmo.PointOfService.Models;
using Gizmo.Companion.Messaging;
using Microsoft.Extensions.Logging;

namespace Gizmo.Companion;

public class FiscalPrinterReceiptRequestHandler
: FiscalPrinterRequestHandlerBase<GenericRequest<FiscalPrinterReceiptCommandMessage>, ICompanionCommandMessage>
{
    public FiscalPrinterReceiptRequestHandler(IPOSFiscalPrinter fiscalPrinter,
                                              ILogger<FiscalPrinterReceiptRequestHandler> logger,
                                              IServiceProvider serviceProvider) : base(fiscalPrinter, logger, serviceProvider){}

    protected override async Task<ICompanionCommandMessage> HandleRequest(GenericRequest<FiscalPrinterReceiptCommandMessage> request, CancellationToken cancellationToken)
    {
        var posReceipt = request.Message.Receipt;
        await FiscalPrinter.ConnectAsync(posReceipt.Cashier, request.Message.DeviceNumberOrDefault, cancellationToken);
        // request.Message.Receipt is the same object as posReceipt, read again; a null Receipt
        // would already have thrown at the Cashier access above.
        FiscalPrinterReceiptResult result = await FiscalPrinter.PrintReceiptAsync(request.Message.Receipt, cancellationToken);
        return new FiscalPrinterReceiptResponseCommandMessage(result);
    }
}
