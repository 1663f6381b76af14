/*
 * Builds the fiscal printer receipts for one invoice and returns a ReceiptGenerateResult whose
 * state says whether receipts were built, were not needed, or why the invoice was refused.
 * GenerateReceiptsForProductsAsync loads the invoice with its lines, payments and products through
 * the given DefaultDbContext. It reads the tax systems and deposit handling from
 * FinancialConfiguration and checks deposits against the service lines. When products and services
 * share one tax system it emits a single sales receipt for all lines. Otherwise it builds a
 * services receipt and a products receipt, each with its own tax system, and splits the payments
 * between them.
 */
namespace ServerService
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Data;
    using Microsoft.EntityFrameworkCore;
    using System.IO;
    using System.Linq;
    using System.Security.Claims;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Threading.Tasks;
    using Gizmo;
    using Gizmo.DAL;
    using Gizmo.DAL.Contexts;
    using Gizmo.DAL.Entities;
    using Gizmo.PointOfService.Enums;
    using Gizmo.PointOfService.Models;
    using SharedLib;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Authentication.Cookies;
    using Microsoft.AspNetCore.Localization;
    using System.Resources;
    using Microsoft.Extensions.Localization;
    using Microsoft.AspNetCore.SignalR;
    using Microsoft.Extensions.Logging;
    using Serilog;
    using System.Linq.Expressions;
    using Microsoft.Extensions.Hosting;
    using System.Net.NetworkInformation;
    using Gizmo.Shared;
    using Gizmo.Web.Api.Models;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text.Json;
    using DB = Gizmo.DAL;
    using System.Text.Json.Nodes;
    using System.Drawing.Imaging;
    using System.Security.Cryptography.X509Certificates;
    using Microsoft.AspNetCore.Server.Kestrel.Https;
    using System.Threading.Channels;
    using Microsoft.Extensions.Hosting.WindowsServices;
    using CommandLine;
    using Gizmo.Server.Services;
    using Gizmo.Server.Services.Repositories;
    using Microsoft.AspNetCore.Http.Connections;
    using Microsoft.Extensions.Caching.Memory;
    using Gizmo.Server.Models;
    using System.ServiceProcess;

    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Each failed check returns early with a state and no receipts, so the caller gets either
        /// Sucess with the full list or a reason, never part of a list.
        /// </summary>
        private async Task<ReceiptGenerateResult> GenerateReceiptsForProductsAsync(
    int invoiceId, DefaultDbContext dbContext, CancellationToken ct)
        {
            // Payments with the deposit id become Prepayment entries, and payments with the
            // service credit id are merged into one CreditSales entry. Every other id becomes an
            // ordinary Payment entry.
            const int depositPaymentMethodId = -3;
            const int serviceCreditPaymentMethodId = -4;

            // This check runs before the context is used for the invoice lookup.
            ThrowIfContextIsNull(dbContext);

            var invoice = await dbContext.DemandFindEntityAsync<Invoice>(invoiceId, ct);

            // A zero total returns NotRequired before any related data is loaded.
            if (invoice.Total == 0)
                return ReceiptGenerateResult.Create(ReceiptGenerateState.NotRequired);

            // The lines and payments are loaded explicitly, then each payment's Payment and each
            // product line's Product. The filters below read a.Payment.PaymentMethodId in memory
            // on these collections. The loads run one after another on the same context.
            await ((DbContext)dbContext).Entry(invoice)
                .Collection(x => x.InvoiceLines)
                .LoadAsync(ct);

            await ((DbContext)dbContext).Entry(invoice)
                .Collection(x => x.InvoicePayments)
                .LoadAsync(ct);

            foreach (var paymentRef in invoice.InvoicePayments)
            {
                await ((DbContext)dbContext).Entry(paymentRef)
                    .Reference(x => x.Payment)
                    .LoadAsync(ct);
            }

            foreach (var productLine in invoice.InvoiceLines
                .OfType<InvoiceLineProduct>())
            {
                await ((DbContext)dbContext).Entry(productLine)
                    .Reference(x => x.Product)
                    .LoadAsync(ct);
            }

            // The cashier is resolved once and set as Cashier on every receipt built here.
            var cashier = await FiscalReceiptCahierAsync(invoice, dbContext, ct);

            // When this option is set, deposit payments are dropped from the receipt payments and
            // must cover service lines exactly. When it is not set, deposits are printed as
            // Prepayment entries.
            var treatDepositsAsService = FinancialConfiguration.TreatDepositsAsService;

            var productsTaxSystem = (FiscalPrinterTaxSystemTypes)FinancialConfiguration.ProductsTaxSystemType;
            var servicesTaxSystem = (FiscalPrinterTaxSystemTypes)FinancialConfiguration.ServicesTaxSystemType;

            // Equal tax systems give one combined receipt; different tax systems give separate
            // services and products receipts.
            var areTaxSystemDifferent = productsTaxSystem != servicesTaxSystem;

            var receiptEntries = new List<POSReceipt>();

            // paymentsProduct holds every payment that is neither a deposit nor a service credit.
            // Only its sum is used, to detect deposits mixed with other payments.
            var paymentsProduct = invoice.InvoicePayments.Where(a => a.Payment.PaymentMethodId != serviceCreditPaymentMethodId
            && a.Payment.PaymentMethodId != depositPaymentMethodId);

            var depositsSum = invoice.InvoicePayments.Where(a => a.Payment.PaymentMethodId == depositPaymentMethodId)
            .Sum(a => a.Amount);

            var paymentsProductSum = paymentsProduct.Sum(a => a.Amount);

            // Divide invoice into two lists product and services

            var serviceEntries = SplitInvoiceLines(invoice, ItemEntryType.SalesService);
            var productEntries = SplitInvoiceLines(invoice, ItemEntryType.Product);

            // Line totals are rounded to two places before summing. These rounded sums serve only
            // the validation below; later checks sum the unrounded totals.
            var productEntriesSum = productEntries.Select(a => Math.Round(a.Total, 2)).Sum(a => a);
            var serviceEntriesSum = serviceEntries.Select(a => Math.Round(a.Total, 2)).Sum(a => a);

            if (!areTaxSystemDifferent)
            {
                // With deposits treated as services on a single tax system, an invoice paid by
                // both deposits and ordinary payments is refused, e.g. a deposit of 10 plus cash
                // of 20. Service credit payments are not counted as ordinary here.
                if (treatDepositsAsService && depositsSum > 0 && paymentsProductSum > 0)
                {
                    return ReceiptGenerateResult.Create(ReceiptGenerateState.DepositsMixedWithOtherPayments);
                }
            }
            else
            {
                // With separate tax systems, the invoice may have a positive service sum or a
                // positive product sum, but not both.
                if (productEntriesSum > 0 && serviceEntriesSum > 0)
                {
                    return ReceiptGenerateResult.Create(ReceiptGenerateState.MultipleTaxSystems);
                }

                // Validate sum of deposits payments
                if (treatDepositsAsService)
                {
                    // When deposits are present they must equal the service total exactly, so
                    // services of 30 paid with deposits of 20 fail.
                    if (depositsSum > 0 && serviceEntriesSum != depositsSum)
                    {
                        return ReceiptGenerateResult.Create(ReceiptGenerateState.DepositsNotMatchServices);
                    }
                }
                else
                {
                    // Without that option, deposits may be lower than the service total but never
                    // higher. For example, deposits of 40 against services of 30 fail, while
                    // deposits of 20 against 30 pass.
                    if (depositsSum > serviceEntriesSum)
                    {
                        return ReceiptGenerateResult.Create(ReceiptGenerateState.DepositsNotMatchServices);
                    }
                }
            }

            // Collects the ids of payment methods flagged UseCustomCreditCard. The Id > 0 filter
            // leaves out negative ids such as the two constants above.
            var customCreditCardPaymentTypes = await dbContext.PaymentMethods
                .Where(a => a.Id > 0 && a.Options
                    .HasFlag(SharedLib.PaymentMethodOptionType.UseCustomCreditCard))
                .Select(a => a.Id)
                .ToListAsync();

            if (!areTaxSystemDifferent)
            {
                // Services are added before products, so the combined receipt lists service items
                // first.
                var allEntries = new List<POSReceiptItemEntry>();
                allEntries.AddRange(serviceEntries);
                allEntries.AddRange(productEntries);

                // When the combined total is not positive, no receipt is added and the method
                // still ends with Sucess and an empty list.
                if (allEntries.Sum(a => a.Total) > 0)
                {
                    var payments = invoice.InvoicePayments.Where(a => a.Payment.PaymentMethodId != serviceCreditPaymentMethodId)
                        .Select(a => new POSReceiptPaymentEntry()
                        {
                            PaymentMethod = a.Payment.PaymentMethodId == depositPaymentMethodId
                            ? FiscalPrinterPaymentMethods.Prepayment
                            : FiscalPrinterPaymentMethods.Payment,

                            Amount = a.Amount
                        }).ToList();

                    // All service credit payments are summed into a single CreditSales entry,
                    // appended after the other payments.
                    var creditSales = invoice.InvoicePayments.Where(a => a.Payment.PaymentMethodId == serviceCreditPaymentMethodId).ToList();

                    if (creditSales.Count > 0)
                    {
                        payments.Add(new POSReceiptPaymentEntry()
                        {
                            PaymentMethod = FiscalPrinterPaymentMethods.CreditSales,
                            Amount = creditSales.Sum(a => a.Amount)
                        });
                    }

                    // If the Prepayment entries equal the item total, nothing is left to print.
                    // For example, items of 40 paid by one deposit of 40 return NotRequired.
                    if (treatDepositsAsService)
                    {
                        // Fully paid by deposits
                        if (allEntries.Sum(a => a.Total) == payments
                            .Where(a => a.PaymentMethod == FiscalPrinterPaymentMethods.Prepayment)
                            .Sum(a => a.Amount))
                        {
                            return ReceiptGenerateResult.Create(ReceiptGenerateState.NotRequired);
                        }
                    }

                    // Prepayment entries are removed only when deposits are treated as services;
                    // otherwise they stay on the receipt.
                    var receiptPayments = payments
                        .Where(a => !treatDepositsAsService || a.PaymentMethod != FiscalPrinterPaymentMethods.Prepayment)
                        .ToList();

                    // The remaining payments must match the item total exactly, or InternalError
                    // is returned. Items of 50 paid by card 50 pass and yield one receipt with a
                    // single Payment entry of 50.
                    if (allEntries.Sum(a => a.Total) != receiptPayments.Sum(a => a.Amount))
                    {
                        return ReceiptGenerateResult.Create(ReceiptGenerateState.InternalError);
                    }

                    var receipt = new POSReceipt()
                    {
                        Cashier = cashier,
                        Payments = receiptPayments,
                        Items = allEntries,
                        ReceiptType = FiscalPrinterReceiptTypes.Sales,
                        ElectronicReceiptData = null,
                        TaxSystemType = productsTaxSystem
                    };

                    receiptEntries.Add(receipt);
                }
            }
            else
            {
                // The payment mapping is the same as on the single tax system path, but here the
                // payments list is consumed. Entries are removed or reduced as they are assigned
                // to the services receipt, and whatever remains pays the products receipt.
                var creditSales = invoice.InvoicePayments.Where(a => a.Payment.PaymentMethodId == serviceCreditPaymentMethodId).ToList();

                var payments = invoice.InvoicePayments.Where(a => a.Payment.PaymentMethodId != serviceCreditPaymentMethodId)
                    .Select(a => new POSReceiptPaymentEntry()
                    {
                        PaymentMethod = a.Payment.PaymentMethodId == depositPaymentMethodId
                        ? FiscalPrinterPaymentMethods.Prepayment
                        : FiscalPrinterPaymentMethods.Payment,

                        Amount = a.Amount
                    }).ToList();

                if (creditSales.Count > 0)
                {
                    payments.Add(new POSReceiptPaymentEntry()
                    {
                        PaymentMethod = FiscalPrinterPaymentMethods.CreditSales,
                        Amount = creditSales.Sum(a => a.Amount)
                    });
                }

                // Set when a deposit covers the service lines; it suppresses the services receipt.
                var skip = false;

                if (treatDepositsAsService)
                {
                    // There can only be one Pre payment
                    var prepayment = payments.Where(a => a.PaymentMethod == FiscalPrinterPaymentMethods.Prepayment)
                        .FirstOrDefault();

                    if (prepayment != null)
                    {
                        // The first Prepayment must equal the service total. If it does, it is
                        // removed from payments so it cannot reach the products receipt, and no
                        // services receipt is printed.
                        if (serviceEntries.Sum(a => a.Total) != prepayment.Amount)
                        {
                            return ReceiptGenerateResult.Create(ReceiptGenerateState.InternalError);
                        }
                        else
                        {
                            payments.Remove(prepayment);
                            skip = true;
                        }
                    }
                }

                if (!skip)
                    if (serviceEntries.Sum(a => a.Total) > 0)
                    {
                        // e collects the payment entries for the services receipt, and any
                        // prepayment is put in first.
                        var e = new List<POSReceiptPaymentEntry>();

                        var productPrepayment = payments.Where(a => a.PaymentMethod == FiscalPrinterPaymentMethods.Prepayment)
                        .FirstOrDefault();

                        if (productPrepayment != null)
                        {
                            e.Add(productPrepayment);
                            payments.Remove(productPrepayment);
                        }

                        // Greedy fill: whole payments are taken from the front of the list while
                        // they fit the remaining gap. The first payment that does not fit is
                        // split, with a copy carrying the gap and the original keeping the rest.
                        // For services of 30 paid with a deposit of 10 and card 50, e starts at
                        // [10]. The card does not fit the gap of 20, so e gets a card entry of 20
                        // and the card entry drops to 30.
                        var productPaymentsRemainingFixResiduals = serviceEntries.Sum(a => a.Total);

                        while (e.Sum(a => a.Amount) < productPaymentsRemainingFixResiduals)
                        {
                            var firstPayment = payments.FirstOrDefault();

                            // The payments ran out before the service total was covered.
                            if (firstPayment == null)
                                return ReceiptGenerateResult.Create(ReceiptGenerateState.InternalError);

                            if (firstPayment.Amount <= (productPaymentsRemainingFixResiduals - e.Sum(a => a.Amount)))
                            {
                                e.Add(firstPayment);
                                payments.Remove(firstPayment);
                            }
                            else
                            {
                                var addedPayment = new POSReceiptPaymentEntry()
                                {
                                    PaymentMethod = firstPayment.PaymentMethod,
                                    Amount = (productPaymentsRemainingFixResiduals - e.Sum(a => a.Amount))
                                };

                                e.Add(addedPayment);
                                // The entry is changed in place, so the products receipt later
                                // sees the reduced amount.
                                firstPayment.Amount = firstPayment.Amount - addedPayment.Amount;
                            }
                        }

                        // Residuals check

                        if (serviceEntries.Sum(a => a.Total) != e.Sum(a => a.Amount))
                        {
                            return ReceiptGenerateResult.Create(ReceiptGenerateState.InternalError);
                        }

                        var receipt = new POSReceipt()
                        {
                            Cashier = cashier,
                            Payments = e,
                            Items = serviceEntries,
                            ReceiptType = FiscalPrinterReceiptTypes.Sales,
                            ElectronicReceiptData = null,
                            TaxSystemType = servicesTaxSystem
                        };

                        receiptEntries.Add(receipt);
                    }

                // The products receipt gets every payment left after the services allocation,
                // including amounts reduced by a split. These must equal the product total
                // exactly, or InternalError is returned.
                if (productEntries.Sum(a => a.Total) > 0)
                {
                    if (productEntries.Sum(a => a.Total) != payments.Sum(a => a.Amount))
                    {
                        return ReceiptGenerateResult.Create(ReceiptGenerateState.InternalError);
                    }

                    var receipt = new POSReceipt()
                    {
                        Cashier = cashier,
                        Payments = payments,
                        Items = productEntries,
                        ReceiptType = FiscalPrinterReceiptTypes.Sales,
                        ElectronicReceiptData = null,
                        TaxSystemType = productsTaxSystem
                    };

                    receiptEntries.Add(receipt);
                }
            }

            // The receipts are returned in the order they were built, so on the split path the
            // services receipt comes before the products receipt.
            return ReceiptGenerateResult.Create(ReceiptGenerateState.Sucess, receiptEntries);
        }
    }
}
