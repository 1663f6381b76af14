/*
 * Prints a transaction receipt: it connects to the message's device number and passes
 * Message.Receipt to PrintTransactionReceiptAsync, returning the receipt result in a response
 * message.
 */
using Gizmo.PointOfService;
using Gizmo.PointOfService.Models;
using Gizmo.Companion.Messaging;
using Microsoft.Extensions.Logging;

namespace Gizmo.Companion;

public class FiscalPrinterTransactionRequest
: FiscalPrinterRequestHandlerBase<GenericRequest<FiscalPrinterTransactionCommandMessage>, ICompanionCommandMessage>
{
    public FiscalPrinterTransactionRequest(IPOSFiscalPrinter fiscalPrinter,
                                           ILogger<FiscalPrinterTransactionRequest> logger,
                                           IServiceProvider serviceProvider) : base(fiscalPrinter, logger, serviceProvider)
    {
    }

    protected override async Task<ICompanionCommandMessage> HandleRequest(GenericRequest<FiscalPrinterTransactionCommandMessage> request, CancellationToken cancellationToken)
    {
        var posReceipt = request.Message.Receipt;
        // Unlike the receipt and deposit handlers, no cashier is passed when connecting; only the
        // device number is given.
        await FiscalPrinter.ConnectAsync(request.Message.DeviceNumberOrDefault , cancellationToken);
        FiscalPrinterReceiptResult result = await FiscalPrinter.PrintTransactionReceiptAsync(posReceipt,cancellationToken);
        return new FiscalPrinterReceiptResponseCommandMessage(result);
    }
}
