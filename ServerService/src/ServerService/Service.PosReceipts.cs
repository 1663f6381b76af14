/*
 * Builds fiscal return-of-sell receipts for the refunds recorded against one invoice. It loads the
 * invoice with its lines, their products and order lines, and its linked fiscal receipts. It then
 * reads the invoice's refund rows and turns them into payment entries. If the goods and services
 * tax systems match, it makes one combined receipt. Otherwise it makes a separate receipt per tax
 * system, each carrying the fiscal signature of the original receipt under that system. The
 * outcome is a ReceiptGenerateState together with the list of receipts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.PointOfService.Enums;
using Gizmo.PointOfService.Models;
using Gizmo.Server.Models;
using Gizmo.Server.Services.Repositories;
using SharedLib;

namespace ServerService;

public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, Gizmo.Server.Services.Repositories.IEventSource, Gizmo.Server.Services.IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
{
    /// <summary>
    /// Expects a non-null context that stays open for the whole call, because every step after the
    /// null check loads data through it. Returns NotRequired, InternalError, NoSignature,
    /// MultipleTaxSystems or Sucess; Sucess may come with an empty list when no item total is
    /// positive.
    /// </summary>
    private async Task<ReceiptGenerateResult> GeneratePOSReceiptsAsync(long invoiceId, DefaultDbContext cx, CancellationToken ct)
    {
        ThrowIfContextIsNull(cx);

        var invoice = await cx.DemandFindEntityAsync<Invoice>(invoiceId, ct);

        // An invoice with a zero total needs no fiscal return, so nothing else is loaded.
        if (invoice.Total == decimal.Zero)
        {
            return ReceiptGenerateResult.Create(ReceiptGenerateState.NotRequired);
        }

        // Lines, their navigation references and fiscal receipts are loaded explicitly before
        // SplitInvoiceLines and the signature lookups below read them.
        await cx.Entry(invoice).Collection(x => x.InvoiceLines).Query().LoadAsync(ct);

        foreach (var invoiceLineProduct in invoice.InvoiceLines.OfType<InvoiceLineProduct>())
        {
            await cx.Entry(invoiceLineProduct).Reference(x => x.Product).LoadAsync(ct);
            await cx.Entry(invoiceLineProduct).Reference(x => x.OrderLine).LoadAsync(ct);
        }

        // Include brings in each link's FiscalReceipt so that Signature and TaxSystem can be read
        // later without further queries.
        await cx
            .Entry(invoice)
            .Collection(x => x.FiscalReceipts)
            .Query()
            .Include(x => x.FiscalReceipt)
            .LoadAsync(ct);

        var paymentsBase = cx.InvoicePaymentRefund;
        // Refund rows for this invoice with RefundMethodId -4 are left out of every payment total
        // below.
        var invoicePayments = await paymentsBase
            .Where(a => a.InvoiceId == invoiceId && a.RefundMethodId != -4)
            .ToListAsync(ct);

        // With no refund rows left there is nothing to return fiscally.
        if (invoicePayments.Count == 0)
        {
            return ReceiptGenerateResult.Create(ReceiptGenerateState.NotRequired);
        }
            
        var cashier = await FiscalReceiptCahierAsync(invoice, cx, ct);
        var goodsTaxSystemType = (FiscalPrinterTaxSystemTypes)FinancialConfiguration.ProductsTaxSystemType;
        var servicesTaxSystemType = (FiscalPrinterTaxSystemTypes)FinancialConfiguration.ServicesTaxSystemType;

        // The split is needed only when goods and services are configured with different fiscal
        // tax systems.
        var needToSplit = goodsTaxSystemType != servicesTaxSystemType;

        var posReceipts = new List<POSReceipt>();

        var servicesLines = SplitInvoiceLines(invoice, ItemEntryType.Service);
        var goodsLines = SplitInvoiceLines(invoice, ItemEntryType.Goods);

        // These sums round each line to two decimals and are used only for the MultipleTaxSystems
        // check. Later comparisons use unrounded line totals.
        var servicesLinesAmount = servicesLines.Select(a => Math.Round(a.Total, 2)).Sum(a => a);
        var goodsLinesAmount = goodsLines.Select(a => Math.Round(a.Total, 2)).Sum(a => a);

        // Collects the Ids of positive-Id payment methods flagged CustomCreditCardClientForm.
        // Refund rows using these methods are kept apart from the rest.
        var refundPaymentTypesList = await cx.PaymentMethods
            .Where(a => a.Id > 0 && a.Options.HasFlag(PaymentMethodOptionType.CustomCreditCardClientForm))
            .Select(a => a.Id)
            .ToListAsync();

        // Any refund row with RefundMethodId -3 stops generation before any receipt is built.
        if (invoicePayments.Count(a => a.RefundMethodId == -3) > 0)
        {
            return ReceiptGenerateResult.Create(ReceiptGenerateState.InternalError);
        }

        // Rows not in the custom-card list are grouped by RefundMethodId, giving one payment entry
        // per method whose amount is the group sum.
        var totalPaymentsRefund = invoicePayments
            .Where(a => !refundPaymentTypesList.Contains(a.RefundMethodId))
            .GroupBy(a => new { a.RefundMethodId })
            .Select(group => new POSReceiptPaymentEntry
            {
                PaymentMethod = group.Key.RefundMethodId == -3 ? FiscalPrinterPaymentMethods.Card : FiscalPrinterPaymentMethods.Cash,
                Amount = group.Sum(e => e.Amount)
            })
            .ToList();

        var customCreditCardPayments = invoicePayments.Where(a => refundPaymentTypesList.Contains(a.RefundMethodId)).ToList();

        // All custom-card rows are merged into one Electronic entry, appended after the grouped
        // entries.
        if (customCreditCardPayments.Count > 0)
        {
            totalPaymentsRefund.Add(new POSReceiptPaymentEntry
            {
                PaymentMethod = FiscalPrinterPaymentMethods.Electronic,
                Amount = customCreditCardPayments.Sum(a => a.Amount)
            });
        }

        if (!needToSplit)
        {
            var allList = new List<POSReceiptItemEntry>();
            allList.AddRange(servicesLines);
            allList.AddRange(goodsLines);

            // If the combined item total is zero or below, no receipt is added and the method
            // still returns Sucess with an empty list.
            if (allList.Sum(a => a.Total) > decimal.Zero)
            {
                // Exact decimal equality. Items totalling 10.00 against payments of 9.99 give
                // InternalError.
                if (allList.Sum(a => a.Total) != totalPaymentsRefund.Sum(a => a.Amount))
                {
                    return ReceiptGenerateResult.Create(ReceiptGenerateState.InternalError);
                }

                // The combined receipt needs exactly one linked fiscal receipt. With none or with
                // two links it reports NoSignature.
                if (invoice.FiscalReceipts.Count != 1)
                {
                    return ReceiptGenerateResult.Create(ReceiptGenerateState.NoSignature);
                }
                
                var signature = invoice.FiscalReceipts.FirstOrDefault().FiscalReceipt.Signature;

                if (string.IsNullOrWhiteSpace(signature))
                {
                    return ReceiptGenerateResult.Create(ReceiptGenerateState.NoSignature);
                }

                // Since the tax systems are equal here, goodsTaxSystemType also stands for
                // services.
                posReceipts.Add(new POSReceipt
                {
                    Cashier = cashier,
                    Payments = totalPaymentsRefund,
                    Items = allList,
                    ReceiptType = FiscalPrinterReceiptTypes.ReturnOfSell,
                    ElectronicReceiptData = null, ReturnedReceiptFiscalSign = signature,
                    TaxSystemType = goodsTaxSystemType
                });
            }
        }
        else
        {
            // A refund touching both goods and services under different tax systems is rejected
            // rather than split across two receipts.
            if (servicesLinesAmount > decimal.Zero && goodsLinesAmount > decimal.Zero)
            {
                return ReceiptGenerateResult.Create(ReceiptGenerateState.MultipleTaxSystems);
            }

            // services receipt
            if (servicesLines.Sum(a => a.Total) > decimal.Zero)
            {
                // Payment entries are taken from the front of totalPaymentsRefund until they cover
                // the services total. Whatever remains is left for the goods receipt.
                var newPaymentEntries1 = new List<POSReceiptPaymentEntry>();
                var servicesTotal = servicesLines.Sum(a => a.Total);

                // Each pass either removes a whole entry or adds a partial one that exactly closes
                // the gap. If the entries run out first, the method returns InternalError.
                while (newPaymentEntries1.Sum(a => a.Amount) < servicesTotal)
                {
                    var paymentEntry = totalPaymentsRefund.FirstOrDefault();

                    if (paymentEntry is null)
                    {
                        return ReceiptGenerateResult.Create(ReceiptGenerateState.InternalError);
                    }

                    // add as-is
                    if (paymentEntry.Amount <= servicesTotal - newPaymentEntries1.Sum(a => a.Amount))
                    {
                        newPaymentEntries1.Add(paymentEntry);
                        totalPaymentsRefund.Remove(paymentEntry);
                    }
                    // break down cell
                    else
                    {
                        // Example: services total 30 and a single Cash entry of 50. A new Cash
                        // entry of 30 is added, the original drops to 20, and the loop ends
                        // because 30 has been reached.
                        var paymentEntryPartial = new POSReceiptPaymentEntry
                        {
                            PaymentMethod = paymentEntry.PaymentMethod,
                            Amount = servicesTotal - newPaymentEntries1.Sum(a => a.Amount)
                        };

                        newPaymentEntries1.Add(paymentEntryPartial);

                        // This changes the shared entry inside totalPaymentsRefund. The reduced
                        // amount is what the goods receipt later checks and uses.
                        paymentEntry.Amount -= paymentEntryPartial.Amount;

                        continue;
                    }
                }

                // Checks that the collected payment entries add up exactly to the unrounded
                // services total.
                if (servicesLines.Sum(a => a.Total) != newPaymentEntries1.Sum(a => a.Amount))
                {
                    return ReceiptGenerateResult.Create(ReceiptGenerateState.InternalError);
                }

                // The signature comes from the first linked fiscal receipt whose TaxSystem matches
                // the services system. It is null when there is no match, and that leads to
                // NoSignature.
                var signature = invoice.FiscalReceipts.Where(a => a.FiscalReceipt.TaxSystem == (int)servicesTaxSystemType)
                    .Select(a => a.FiscalReceipt.Signature).FirstOrDefault();

                if (string.IsNullOrWhiteSpace(signature))
                {
                    return ReceiptGenerateResult.Create(ReceiptGenerateState.NoSignature);
                }

                posReceipts.Add(new POSReceipt
                {
                    Cashier = cashier,
                    Payments = newPaymentEntries1,
                    Items = servicesLines,
                    ReceiptType = FiscalPrinterReceiptTypes.ReturnOfSell,
                    ElectronicReceiptData = null,
                    ReturnedReceiptFiscalSign = signature,
                    TaxSystemType = servicesTaxSystemType
                });
            }

            // goods receipt
            if (goodsLines.Sum(a => a.Total) > decimal.Zero)
            {
                // Whatever payment entries are left after the services step must equal the goods
                // total exactly. In the 30/50 example, goods must total 20.
                if (goodsLines.Sum(a => a.Total) != totalPaymentsRefund.Sum(a => a.Amount))
                {
                    return ReceiptGenerateResult.Create(ReceiptGenerateState.InternalError);
                }

                // Same lookup as for services, keyed on the goods tax system.
                var signature = invoice.FiscalReceipts.Where(a => a.FiscalReceipt.TaxSystem == (int)goodsTaxSystemType)
                    .Select(a => a.FiscalReceipt.Signature).FirstOrDefault();


                if (string.IsNullOrWhiteSpace(signature))
                {
                    return ReceiptGenerateResult.Create(ReceiptGenerateState.NoSignature);
                }

                posReceipts.Add(new POSReceipt
                {
                    Cashier = cashier,
                    Payments = totalPaymentsRefund,
                    Items = goodsLines,
                    ReceiptType = FiscalPrinterReceiptTypes.ReturnOfSell,
                    ElectronicReceiptData = null,
                    ReturnedReceiptFiscalSign = signature,
                    TaxSystemType = goodsTaxSystemType
                });
            }
        }

        // posReceipts can hold no receipt, or one per tax system whose item total was positive.
        return ReceiptGenerateResult.Create(ReceiptGenerateState.Sucess, posReceipts);
    }
}
