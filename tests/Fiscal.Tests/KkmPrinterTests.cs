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
    internal static async Task<(WebApplication Server, KkmFiscalPrinter Printer)> StartAsync(KkmServerOptions? options = null, List<string>? sent = null)
    {
        var server = KkmServerStandIn.Create([], "http://127.0.0.1:0");
        await server.StartAsync();
        var client = new KkmServerClient(NullLogger<KkmServerClient>.Instance, new HttpClient(new Recorder(sent ?? [])) { BaseAddress = new Uri(server.Urls.First() + "/") });
        return (server, new KkmFiscalPrinter(NullLogger<KkmFiscalPrinter>.Instance, client, Options.Create(options ?? new KkmServerOptions())));
    }

    /// <summary>
    /// Keeps the body of every request sent to the KKM server.
    /// </summary>
    private sealed class Recorder(List<string> sent) : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            sent.Add(await request.Content!.ReadAsStringAsync(ct));
            return await base.SendAsync(request, ct);
        }
    }

    [Fact]
    public async Task Kkm_ShiftReceiptXReportClose()
    {
        List<string> sent = [];
        var (server, printer) = await StartAsync(new KkmServerOptions { OverrideVat = true, GoodsVat = 20, ServiceVat = 10 }, sent);
        await using var _ = server;

        await printer.ConnectAsync(Cashier, 0, default);
        var opened = await printer.OpenShiftAsync();
        Assert.Null(await printer.OpenShiftAsync());
        var receipt = await printer.PrintReceiptAsync(Sale(Pay(FiscalPrinterPaymentMethods.ElectronicPayment, 200)));
        var error = await Assert.ThrowsAsync<FiscalPrinterException>(() => printer.PrintReceiptAsync(Sale(Pay(FiscalPrinterPaymentMethods.Cash, 150))));
        await printer.PrintXReportAsync();
        var status = await printer.GetPrinterStatus();
        var refund = Sale(Pay(FiscalPrinterPaymentMethods.Cash, 200));
        refund.ReceiptType = FiscalPrinterReceiptTypes.SaleReturn;
        await printer.PrintReceiptAsync(refund);
        await printer.PrintTransactionReceiptAsync(new POSTransactionReceipt { Amount = 100, Content = "Внесение" });
        var withdrawal = await printer.PrintTransactionReceiptAsync(new POSTransactionReceipt { Amount = -40, Content = "Выплата" });
        var cash = await printer.GetCashInRegisterAsync();
        var closed = await printer.CloseShiftAsync();

        Assert.Null(await printer.CloseShiftAsync());
        Assert.Equal([1, 2, 5, 6], new[] { opened.ReceiptNumber, receipt.ReceiptNumber, withdrawal.ReceiptNumber, closed.ReceiptNumber });
        Assert.Equal(60, cash);
        Assert.Contains(sent, s => s.Contains("\"typeCheck\":1") && s.Contains("\"tax\":10") && !s.Contains("\"tax\":20"));
        Assert.Matches("^[0-9]{10}$", receipt.FiscalSign);
        Assert.Equal(FiscalPrinterErrorCodes.AmountToBeClosedEqualToZero, error.ErrorCode);
        Assert.Equal(FiscalPrinterShiftStatus.Opened, status.ShiftStatus);
        Assert.Equal(2, status.LastReceiptNumber);
    }
}
