using Gizmo.PointOfService.Enums;
using Gizmo.PointOfService.Enums.FiscalPrinters;
using Gizmo.PointOfService.Models;

namespace Fiscal.Tests;

/// <summary>
/// Receipt fixtures shared by the fiscal tests. Every receipt built here has the same cashier and
/// the same two items.
/// </summary>
internal static class Receipts
{
    public static readonly FiscalPrinterCashier Cashier = new() { Name = "Иванов", INN = "500100732259", KkmInn = "7700000000" };

    /// <summary>
    /// Two services of 150 and 2 x 25, total 200, paid with the given payments.
    /// </summary>
    public static POSReceipt Sale(params POSReceiptPaymentEntry[] payments) => new()
    {
        Cashier = Cashier,
        ReceiptType = FiscalPrinterReceiptTypes.Sale,
        TaxSystemType = FiscalPrinterTaxSystemTypes.OSN,
        VATSystem = FiscalPrinterVATSystem.Vat20,
        AmountTotal = 200,
        Items =
        [
            new POSReceiptItemEntry { UnitName = "Час игры", UnitPrice = 150, Quantity = 1, ItemType = ItemEntryType.Service, PaymentType = FiscalPrinterPaymentTypes.FullPayment },
            new POSReceiptItemEntry { UnitName = "Напиток", UnitPrice = 25, Quantity = 2, ItemType = ItemEntryType.Service, PaymentType = FiscalPrinterPaymentTypes.FullPayment },
        ],
        Payments = [.. payments],
    };

    /// <summary>
    /// Sale leaves AmountTotal at 200 whatever the payments add up to. A test can therefore build a
    /// receipt whose payments fall short of the total or exceed it.
    /// </summary>
    public static POSReceiptPaymentEntry Pay(FiscalPrinterPaymentMethods method, decimal amount) => new() { PaymentMethod = method, Amount = amount };
}
