using Gizmo.PointOfService;
using Gizmo.PointOfService.Devices.FiscalPrinters;
using Gizmo.PointOfService.Enums;
using Gizmo.PointOfService.Models;
using Gizmo.Web.Api.Kkt;
using KkmServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using static Fiscal.Tests.Receipts;

namespace Fiscal.Tests;

/// <summary>
/// The KKM printer through Gizmo.Web.Api.Kkt's client against the KKM server stand-in.
/// </summary>
public class KkmPrinterTests
{
    internal static async Task<(WebApplication Server, KkmFiscalPrinter Printer)> StartAsync()
    {
        var server = KkmServerStandIn.Create([], "http://127.0.0.1:0");
        await server.StartAsync();
        var client = new KkmServerClient(NullLogger<KkmServerClient>.Instance, new HttpClient { BaseAddress = new Uri(server.Urls.First() + "/") });
        return (server, new KkmFiscalPrinter(NullLogger<KkmFiscalPrinter>.Instance, client, Options.Create(new KkmServerOptions())));
    }

    [Fact]
    public async Task Kkm_ShiftReceiptXReportClose()
    {
        var (server, printer) = await StartAsync();
        await using var _ = server;

        await printer.ConnectAsync(Cashier, 0, default);
        var opened = await printer.OpenShiftAsync();
        var receipt = await printer.PrintReceiptAsync(Sale(Pay(FiscalPrinterPaymentMethods.ElectronicPayment, 200)));
        var error = await Assert.ThrowsAsync<FiscalPrinterException>(() => printer.PrintReceiptAsync(Sale(Pay(FiscalPrinterPaymentMethods.Cash, 150))));
        await printer.PrintXReportAsync();
        var status = await printer.GetPrinterStatus();
        await printer.PrintTransactionReceiptAsync(new POSTransactionReceipt { Amount = 100, Content = "Внесение" });
        var withdrawal = await printer.PrintTransactionReceiptAsync(new POSTransactionReceipt { Amount = -40, Content = "Выплата" });
        var cash = await printer.GetCashInRegisterAsync();
        var closed = await printer.CloseShiftAsync();

        Assert.Equal([1, 2, 4, 5], new[] { opened.ReceiptNumber, receipt.ReceiptNumber, withdrawal.ReceiptNumber, closed.ReceiptNumber });
        Assert.Equal(60, cash);
        Assert.Matches("^[0-9]{10}$", receipt.FiscalSign);
        Assert.Equal(FiscalPrinterErrorCodes.AmountToBeClosedEqualToZero, error.ErrorCode);
        Assert.Equal(FiscalPrinterShiftStatus.Opened, status.ShiftStatus);
        Assert.Equal(2, status.LastReceiptNumber);
    }
}
