using Atol.Drivers10.Fptr;
using Gizmo.PointOfService;
using Gizmo.PointOfService.Devices.FiscalPrinters;
using Gizmo.PointOfService.Devices.FiscalPrinters.FiscalPrinterDrivers;
using Gizmo.PointOfService.Enums;
using Gizmo.PointOfService.Enums.FiscalPrinters;
using Gizmo.PointOfService.Models;
using Microsoft.Extensions.DependencyInjection;
using static Fiscal.Tests.Receipts;

namespace Fiscal.Tests;

/// <summary>
/// The printers that drive a register directly, each through its driver's stand-in.
/// </summary>
public class DirectDriverPrinterTests
{
    [Fact]
    public async Task Atol_ShiftReceiptXReportClose()
    {
        AtolRegister.Current = new AtolRegister();
        var services = new ServiceCollection().AddLogging().AddSingleton<AtolFiscalPrinterDriver>().BuildServiceProvider();
        IPOSFiscalPrinter printer = ActivatorUtilities.CreateInstance<AtolFiscalPrinter>(services);

        await printer.ConnectAsync(Cashier);
        var opened = await printer.OpenShiftAsync();
        var error = await Assert.ThrowsAsync<FiscalPrinterException>(() => printer.OpenShiftAsync());
        var receipt = await printer.PrintReceiptAsync(Sale(Pay(FiscalPrinterPaymentMethods.Cash, 500)));
        await printer.PrintXReportAsync();
        var cash = await printer.GetCashInRegisterAsync();
        var closed = await printer.CloseShiftAsync();
        var status = await printer.GetPrinterStatus();

        Assert.Equal(FiscalPrinterErrorCodes.SHIFT_OPENED, error.ErrorCode);
        Assert.Equal([1, 2, 3], new[] { opened.DocumentNumber, receipt.DocumentNumber, closed.DocumentNumber });
        Assert.Equal(200m, cash);
        Assert.Contains("X-отчет", AtolRegister.Current.Printed);
        Assert.Equal(FiscalPrinterShiftStatus.Closed, status.ShiftStatus);
    }

    [Fact]
    public async Task Atol_ReceiptOnExpiredShiftFails()
    {
        AtolRegister.Current = new AtolRegister();
        var services = new ServiceCollection().AddLogging().AddSingleton<AtolFiscalPrinterDriver>().BuildServiceProvider();
        IPOSFiscalPrinter printer = ActivatorUtilities.CreateInstance<AtolFiscalPrinter>(services);

        await printer.ConnectAsync(Cashier);
        await printer.OpenShiftAsync();
        AtolRegister.Current.ShiftExpired = true;

        await Assert.ThrowsAsync<FiscalPrinterDriverException>(() => printer.PrintReceiptAsync(Sale(Pay(FiscalPrinterPaymentMethods.Cash, 200))));
        Assert.Equal(1, AtolRegister.Current.DocumentNumber);
    }

    [Fact]
    public async Task Shtrih_ShiftReceiptXReportClose()
    {
        var services = new ServiceCollection().AddLogging().Configure<ShtrihConnectionOptions>(_ => { })
            .AddSingleton<ShtrihFiscalPrinterDriver>().BuildServiceProvider();
        IPOSFiscalPrinter printer = ActivatorUtilities.CreateInstance<ShtrihFiscalPrinter>(services);
        ActivatorUtilities.CreateInstance<ShtrihFiscalPrinterDriver>(services).Dispose();

        await printer.ConnectAsync(Cashier);
        var error = await Assert.ThrowsAsync<FiscalPrinterDriverException>(() => printer.PrintReceiptAsync(Sale(Pay(FiscalPrinterPaymentMethods.Cash, 200))));
        var opened = await printer.OpenShiftAsync();
        var receipt = await printer.PrintReceiptAsync(Sale(Pay(FiscalPrinterPaymentMethods.Card, 200)));
        await printer.CashIncomeAsync(300);
        await printer.PrintXReportAsync();
        var cash = await printer.GetCashInRegisterAsync();
        var closed = await printer.CloseShiftAsync();
        var status = await printer.GetPrinterStatus();
        await printer.OpenShiftAsync();
        await services.GetRequiredService<ShtrihFiscalPrinterDriver>().PrintReportAsync(FilscalPrinterReportTypes.Z);
        var afterZ = await printer.GetPrinterStatus();
        await services.DisposeAsync();

        Assert.Equal(0x16, error.NativeErrorCode);
        Assert.Equal([1, 2, 4], new[] { opened.DocumentNumber, receipt.DocumentNumber, closed.DocumentNumber });
        Assert.False(string.IsNullOrEmpty(receipt.FiscalSign));
        Assert.Equal(300m, cash);
        Assert.Equal(FiscalPrinterShiftStatus.Closed, status.ShiftStatus);
        Assert.Equal(FiscalPrinterShiftStatus.Closed, afterZ.ShiftStatus);
    }
}
