/*
 * Prints a deposit on the fiscal printer: the cashier from the deposit receipt and the device
 * number are used to connect, then the whole receipt goes to DepositAsync, whose result is
 * returned in a response message.
 */
using Gizmo.PointOfService;
using Gizmo.PointOfService.Models;
using Gizmo.Companion.Messaging;
using Microsoft.Extensions.Logging;

namespace Gizmo.Companion;

public class FiscalPrinterDepositRequest
: FiscalPrinterRequestHandlerBase<GenericRequest<FiscalPrinterDepositCommandMessage>, ICompanionCommandMessage>
{
    public FiscalPrinterDepositRequest(IPOSFiscalPrinter fiscalPrinter, 
                                        ILogger<FiscalPrinterDepositRequest> logger,
                                        IServiceProvider serviceProvider) : base(fiscalPrinter, logger, serviceProvider){}

    protected override async Task<ICompanionCommandMessage> HandleRequest(GenericRequest<FiscalPrinterDepositCommandMessage> request, CancellationToken cancellationToken)
    {
        var depositReceipt = request.Message.Receipt;
        // The cashier comes from Message.Receipt, not from the message itself, so Receipt must be
        // non-null before connecting.
        await FiscalPrinter.ConnectAsync(depositReceipt.Cashier, request.Message.DeviceNumberOrDefault, cancellationToken);
        FiscalPrinterReceiptResult result = await FiscalPrinter.DepositAsync(depositReceipt,cancellationToken);
        return new FiscalPrinterReceiptResponseCommandMessage(result);
    }
}
