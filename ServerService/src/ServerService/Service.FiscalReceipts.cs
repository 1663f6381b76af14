using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.PointOfService.Enums;
using Gizmo.PointOfService.Enums.FiscalPrinters;
using Gizmo.PointOfService.Models;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Models;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.Logging;
using SharedLib;
using SharedLib.Configuration;
using Entities = Gizmo.DAL.Entities;
using Models = Gizmo.Server.Models;

namespace ServerService
{
    public partial class Service :
        IApplicationExecutablesRepository,
        IProductsRepository,
        Microsoft.Extensions.Hosting.IHostedService,
        IGizmoService,
        IHostService,
        IGizmoServiceLog,
        ILicenseManagmentService,
        IConfigurableService,
        IUserService,
        Gizmo.DAL.IGizmoDbContextProvider,
        IReportsService,
        IBackupService,
        ISettingsService,
        Gizmo.DAL.IDBRepository,
        Gizmo.DAL.Contexts.IGizmoDbContextProviderConcrete,
        IEventSource,
        IClientEventMessageProcessorService,
        IDatabaseLogService,
        IDatabaseTransactionsService
    {
        private async Task FilesInitializeAsync(CancellationToken ct = default)
        {
            if (!Directory.Exists(SETTINGS_BATCH_PATH))
            {
                Logger.LogTrace($"Creating batch directory {{{nameof(SETTINGS_BATCH_PATH)}}}", SETTINGS_BATCH_PATH);
                Directory.CreateDirectory(SETTINGS_BATCH_PATH);
            }

            ct.ThrowIfCancellationRequested();

            string path = Path.Combine(SETTINGS_BATCH_PATH, "UserLogin.bat");
            // Existing batch files are never overwritten, so any edits made by an operator survive
            // a restart.
            if (!File.Exists(path))
            {
                Logger.LogTrace("Creating user login batch file {BATCH_PATH}", path);
                using (var fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    // The file is known not to exist, so this truncation only matters if the file
                    // appears between the check and the open.
                    fs.SetLength(0); // truncate file
                    using (var sw = new StreamWriter(fs))
                    {
                        sw.WriteLine("@echo off");
                        sw.WriteLine();
                        sw.WriteLine("rem This batch is executed on user login");
                        sw.WriteLine();
                        // The arguments described here are the host number, the slot number and
                        // the user name, in that order. This should stay in line with whatever
                        // invokes the script.
                        sw.WriteLine("rem %1 equals to host number");
                        sw.WriteLine("rem %2 equals to slot number");
                        sw.WriteLine("rem %3 equals to user name");
                        sw.WriteLine();
                        sw.WriteLine("echo Loging in user %3 to host %1 slot %2");
                    }
                }
            }

            ct.ThrowIfCancellationRequested();

            path = Path.Combine(SETTINGS_BATCH_PATH, "UserLogout.bat");
            if (!File.Exists(path))
            {
                Logger.LogTrace("Creating user logout batch file {BATCH_PATH}", path);
                using (var fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    fs.SetLength(0); // truncate file
                    using (var sw = new StreamWriter(fs))
                    {
                        sw.WriteLine("@echo off");
                        sw.WriteLine();
                        sw.WriteLine("rem This batch is executed on user logout");
                        sw.WriteLine();
                        sw.WriteLine("rem %1 equals to host number");
                        sw.WriteLine("rem %2 equals to slot number");
                        sw.WriteLine("rem %3 equals to user name");
                        sw.WriteLine();
                        sw.WriteLine("echo Loging out user %3 from host %1 slot %2");
                    }
                }
            }

            ct.ThrowIfCancellationRequested();

            path = Path.Combine(SETTINGS_BATCH_PATH, "PowerOff.bat");
            if (!File.Exists(path))
            {
                Logger.LogTrace("Creating power-off batch file {BATCH_PATH}", path);
                using (var fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    fs.SetLength(0); // truncate file
                    using (var sw = new StreamWriter(fs))
                    {
                        sw.WriteLine("@echo off");
                        sw.WriteLine();
                        sw.WriteLine("rem This batch is executed on endpoint power off");
                        sw.WriteLine();
                        sw.WriteLine("rem %1 equals to host number");
                        sw.WriteLine();
                        sw.WriteLine("echo Powering off host %1");
                    }
                }
            }

            ct.ThrowIfCancellationRequested();

            path = Path.Combine(SETTINGS_BATCH_PATH, "PowerOn.bat");
            if (!File.Exists(path))
            {
                Logger.LogTrace("Creating power-on batch file {BATCH_PATH}", path);
                using (var fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    fs.SetLength(0); // truncate file
                    using (var sw = new StreamWriter(fs))
                    {
                        sw.WriteLine("@echo off");
                        sw.WriteLine();
                        sw.WriteLine("rem This batch is executed on endpoint power on");
                        sw.WriteLine();
                        sw.WriteLine("rem %1 equals to host number");
                        sw.WriteLine();
                        sw.WriteLine("echo Powering on host %1");
                    }
                }
            }

            ct.ThrowIfCancellationRequested();

            try
            {
                if (!Directory.Exists(SETTINGS_OPTIONS_SKIN_FOLDER))
                {
                    Directory.CreateDirectory(SETTINGS_OPTIONS_SKIN_FOLDER);
                }

                // Every options subfolder whose name is not a current host group Id is deleted
                // along with its contents. The comparison ignores case.
                IEnumerable<string> currentPaths = Directory.GetDirectories(SETTINGS_OPTIONS_SKIN_FOLDER);
                IEnumerable<string> newPaths = Enumerable.Empty<string>();
                using (var cx = GetDbNonProxyContext())
                {
                    var groupNames = await cx.HostGroups.Select(hg => hg.Id.ToString()).ToListAsync(ct);
                    // The paths are built after the context is disposed. This works only because
                    // the group names were already materialised by ToListAsync.
                    newPaths = groupNames.Select(name => Path.Combine(SETTINGS_OPTIONS_SKIN_FOLDER, name));
                }

                foreach (var path_ in currentPaths.Where(n => !newPaths.Contains(n, StringComparer.OrdinalIgnoreCase)))
                {
                    Directory.Delete(path_, true);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception xc)
            {
                Logger.LogError(xc, $"Error processing options folder.");
            }

        }

        private Task FilesDeinitializeAsync(CancellationToken ct = default)
        {
            // do nothing
            return Task.CompletedTask;
        }

        private Gizmo.Server.Web.Hubs.CompanionHubRequestHandler CompanionRequestHandler { get => _companionHubRequestHandler; }

        private bool IsPrintingFiscalReceipts => FinancialConfiguration.EnableFiscalPrinter && FinancialConfiguration.GlobalTaxSystem != GlobalTaxSystems.None;
        private bool IsFiscalPrinterEnabled => FinancialConfiguration.EnableFiscalPrinter;

        public bool IsDualTaxSystem => FinancialConfiguration.ProductsTaxSystemType != FinancialConfiguration.ServicesTaxSystemType;

        /// <summary>
        /// Generates an appropriate fiscal receipt for the specified entity ID and receipt type.
        /// </summary>
        /// <param name="entityId">The ID of the entity for which to generate the fiscal receipt.</param>
        /// <param name="receiptType">The type of fiscal receipt to generate.</param>
        /// <param name="cx">The database context to use for loading related entities, if needed.</param>
        /// <param name="ct">A cancellation token to use for cancelling the operation.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the generated receipt generation result.</returns>
        private async Task<ReceiptGenerateResult> FiscalReceiptGenerateAsync(int entityId, FiscalReceiptType receiptType, DefaultDbContext cx, CancellationToken ct = default)
        {
            ThrowIfContextIsNull(cx);

            try
            {
                // Each deposit kind and each register transaction kind shares one builder. The
                // receipt's operation type comes from the builder, not from the enum value.
                switch (receiptType)
                {
                    case FiscalReceiptType.InvoiceSale:
                        return await InvoiceSaleReceiptAsync(entityId, cx, ct);

                    case FiscalReceiptType.InvoiceReturn:
                        return await InvoiceReturnReceiptAsync(entityId, cx, ct);

                    case FiscalReceiptType.DepositSale:
                        return await DepositSaleReceiptAsync(entityId, cx, ct);

                    case FiscalReceiptType.DepositReturn:
                    case FiscalReceiptType.DepositReturnPartial:
                        return await DepositReturnReceiptAsync(entityId, cx, ct);

                    case FiscalReceiptType.RegisterTransactionIncome:
                    case FiscalReceiptType.RegisterTransactionExpense:
                        return await RegisterTransactionReceiptAsync(entityId, cx, ct);

                    default:
                        throw new NotSupportedException();
                }
            }
            catch (Exception xc)
            {
                Logger.LogCritical(xc, "Fiscal receipt generation failed.");
            }

            return ReceiptGenerateResult.Create(ReceiptGenerateState.InternalError);
        }

        /// <summary>
        /// Generates a fiscal receipt for the sale of an invoice with the specified ID.
        /// </summary>
        /// <param name="invoiceId">The ID of the invoice for which to generate the fiscal receipt.</param>
        /// <param name="cx">The database context to use for loading related entities and modifying data.</param>
        /// <param name="ct">A cancellation token to use for cancelling the operation.</param>
        /// <returns>
        /// A task that represents the asynchronous operation. The task result contains the generated receipt generation result.
        /// </returns>
        private async Task<ReceiptGenerateResult> InvoiceSaleReceiptAsync(int invoiceId, DefaultDbContext cx, CancellationToken ct = default)
        {
            var invoice = await cx.Invoices
                .Include(x => x.CreatedBy)
                .SingleAsync(h => h.Id == invoiceId);

            // Sale receipts are issued only for closed invoices. An open invoice reports
            // NotRequired, and the print path treats that as success without setting a status.
            if (invoice.Status != InvoiceStatus.CLOSED)
            {
                return ReceiptGenerateResult.Create(ReceiptGenerateState.NotRequired);
            }

            string invoiceCashierTin = null;
            string invoiceCashierName = null;
            var createdByOperator = invoice.CreatedBy;
            if (createdByOperator != null)
            {
                invoiceCashierTin = createdByOperator.Tin;
                invoiceCashierName = createdByOperator.FirstName;
            }

            var receipts = new List<POSReceiptWithCashier>();

            // With a single tax system, services and products go on one receipt totalled by
            // PaymentTotal. Services are added before products.
            if (IsDualTaxSystem == false)
            {
                var mainReceipt = new POSReceipt
                {
                    TaxSystemType = (FiscalPrinterTaxSystemTypes)FinancialConfiguration.ProductsTaxSystemType,
                    CustomerCashierName = invoiceCashierName,
                    CustomerCashierTin = invoiceCashierTin,
                    DiscountCash = 0,
                    AmountCash = 0,
                    AmountCard = 0,
                    AmountTotal = invoice.PaymentTotal,
                    OperationType = POSReceiptOperationType.Selling,
                    Items = new List<POSReceiptItemEntry>(),
                };
                mainReceipt.Items.AddRange(SplitInvoiceLines(invoice, ItemEntryType.Service));
                mainReceipt.Items.AddRange(SplitInvoiceLines(invoice, ItemEntryType.Product));
                receipts.Add(mainReceipt);
            }
            else
            {
                var servicesReceipt = new POSReceipt
                {
                    TaxSystemType = (FiscalPrinterTaxSystemTypes)FinancialConfiguration.ServicesTaxSystemType,
                    CustomerCashierName = invoiceCashierName,
                    CustomerCashierTin = invoiceCashierTin,
                    DiscountCash = 0,
                    AmountCash = 0,
                    AmountCard = 0,
                    AmountTotal = invoice.Total,
                    OperationType = POSReceiptOperationType.Selling,
                    Items = new List<POSReceiptItemEntry>(),
                };
                servicesReceipt.Items.AddRange(SplitInvoiceLines(invoice, ItemEntryType.Service));
                var productsReceipt = new POSReceipt
                {
                    TaxSystemType = (FiscalPrinterTaxSystemTypes)FinancialConfiguration.ProductsTaxSystemType,
                    CustomerCashierName = invoiceCashierName,
                    CustomerCashierTin = invoiceCashierTin,
                    DiscountCash = 0,
                    AmountCash = 0,
                    AmountCard = 0,
                    AmountTotal = invoice.Total,
                    OperationType = POSReceiptOperationType.Selling,
                    Items = new List<POSReceiptItemEntry>(),
                };
                productsReceipt.Items.AddRange(SplitInvoiceLines(invoice, ItemEntryType.Product));

                // A split receipt with no items is left out, so a dual-system invoice can yield
                // one or two receipts.
                if (servicesReceipt.Items.Count > 0)
                {
                    receipts.Add(servicesReceipt);
                }

                if (productsReceipt.Items.Count > 0)
                {
                    receipts.Add(productsReceipt);
                }
            }

            return ReceiptGenerateResult.Create(Models.ReceiptGenerateState.Sucess, receipts);
        }

        /// <summary>
        /// Generates a fiscal receipt for the return of an invoice with the specified ID.
        /// </summary>
        /// <param name="invoiceId">The ID of the invoice for which to generate the fiscal receipt.</param>
        /// <param name="cx">The database context to use for loading related entities and modifying data.</param>
        /// <param name="ct">A cancellation token to use for cancelling the operation.</param>
        /// <returns>
        /// A task that represents the asynchronous operation. The task result contains the generated receipt generation result.
        /// </returns>
        private async Task<ReceiptGenerateResult> InvoiceReturnReceiptAsync(int invoiceId, DefaultDbContext cx, CancellationToken ct = default)
        {
            var invoice = await cx.Invoices
                .Include(x => x.CreatedBy)
                .SingleAsync(h => h.Id == invoiceId);

            string invoiceCashierTin = null;
            string invoiceCashierName = null;
            var createdByOperator = invoice.CreatedBy;
            if (createdByOperator != null)
            {
                invoiceCashierTin = createdByOperator.Tin;
                invoiceCashierName = createdByOperator.FirstName;
            }


            var receipts = new List<POSReceiptWithCashier>();

            if (IsDualTaxSystem == false)
            {
                var mainReceipt = new POSReceipt
                {
                    TaxSystemType = (FiscalPrinterTaxSystemTypes)FinancialConfiguration.ProductsTaxSystemType,
                    CustomerCashierName = invoiceCashierName,
                    CustomerCashierTin = invoiceCashierTin,
                    DiscountCash = 0,
                    AmountCash = 0,
                    AmountCard = 0,
                    AmountTotal = invoice.PaymentTotal,
                    OperationType = POSReceiptOperationType.Returning,
                    Items = new List<POSReceiptItemEntry>(),
                };
                mainReceipt.Items.AddRange(SplitInvoiceLines(invoice, ItemEntryType.Service));
                mainReceipt.Items.AddRange(SplitInvoiceLines(invoice, ItemEntryType.Product));
                receipts.Add(mainReceipt);
            }
            else
            {
                var servicesReceipt = new POSReceipt
                {
                    TaxSystemType = (FiscalPrinterTaxSystemTypes)FinancialConfiguration.ServicesTaxSystemType,
                    CustomerCashierName = invoiceCashierName,
                    CustomerCashierTin = invoiceCashierTin,
                    DiscountCash = 0,
                    AmountCash = 0,
                    AmountCard = 0,
                    AmountTotal = invoice.PaymentTotal,
                    OperationType = POSReceiptOperationType.Returning,
                    Items = new List<POSReceiptItemEntry>(),
                };
                servicesReceipt.Items.AddRange(SplitInvoiceLines(invoice, ItemEntryType.Service));
                var productsReceipt = new POSReceipt
                {
                    TaxSystemType = (FiscalPrinterTaxSystemTypes)FinancialConfiguration.ProductsTaxSystemType,
                    CustomerCashierName = invoiceCashierName,
                    CustomerCashierTin = invoiceCashierTin,
                    DiscountCash = 0,
                    AmountCash = 0,
                    AmountCard = 0,
                    AmountTotal = invoice.PaymentTotal,
                    OperationType = POSReceiptOperationType.Returning,
                    Items = new List<POSReceiptItemEntry>(),
                };
                productsReceipt.Items.AddRange(SplitInvoiceLines(invoice, ItemEntryType.Product));

                if (servicesReceipt.Items.Count > 0)
                {
                    receipts.Add(servicesReceipt);
                }

                if (productsReceipt.Items.Count > 0)
                {
                    receipts.Add(productsReceipt);
                }
            }
            return ReceiptGenerateResult.Create(Models.ReceiptGenerateState.Sucess, receipts);
        }

        /// <summary>
        /// Generates a fiscal receipt for the sale of a deposit payment with the specified ID.
        /// </summary>
        /// <param name="depositPaymentId">The ID of the deposit payment for which to generate the fiscal receipt.</param>
        /// <param name="cx">The database context to use for loading related entities and modifying data.</param>
        /// <param name="ct">A cancellation token to use for cancelling the operation.</param>
        /// <returns>
        /// A task that represents the asynchronous operation. The task result contains the generated receipt generation result.
        /// </returns>
        private async Task<ReceiptGenerateResult> DepositSaleReceiptAsync(int depositPaymentId, DefaultDbContext cx, CancellationToken ct = default)
        {
            var payment = await cx.DepositPayments
                .Include(x => x.Payment)
                .Include(x => x.CreatedBy)
                .Include(x => x.DepositTransaction).ThenInclude(x => x.Invoice).ThenInclude(x => x.InvoiceLines)
                .SingleAsync(h => h.Id == depositPaymentId);

            string invoiceCashierTin = null;
            string invoiceCashierName = null;
            var createdByOperator = payment.CreatedBy;
            if (createdByOperator != null)
            {
                invoiceCashierTin = createdByOperator.Tin;
                invoiceCashierName = createdByOperator.FirstName;
            }

            // The deposit is printed under the name of the first time, fixed-time or session line
            // on its invoice. A deposit whose invoice has no such line cannot be described, so the
            // method throws, and the dispatcher turns that into an InternalError result.
            var servicePayment = payment.DepositTransaction.Invoice.InvoiceLines.Where(IsService)
                .FirstOrDefault(l => l is Entities.InvoiceLineTime || l is Entities.InvoiceLineTimeFixed || l is Entities.InvoiceLineSession);
            if (servicePayment == null)
            {
                throw new InvalidOperationException();
            }

            decimal taxRate = payment.Tax;
            // Recovers the net price from a tax-inclusive amount: net = amount - amount * rate /
            // (rate + 100). For example, 120 at a rate of 20 gives 120 - 2400 / 120 = 100. When
            // there is no tax the rate is 0 and the whole amount is the unit price.
            decimal unitPrice = payment.Payment.Amount - (payment.Payment.Amount * taxRate / (taxRate + 100));
            // taxes are included in the payment

            // if all close-lines are deposits - then group them all into single service item
            var receipt = new POSReceipt
            {
                TaxSystemType = (FiscalPrinterTaxSystemTypes)FinancialConfiguration.ServicesTaxSystemType,
                CustomerCashierName = invoiceCashierName,
                CustomerCashierTin = invoiceCashierTin,
                DiscountCash = 0,
                AmountCash = 0,
                AmountCard = 0,
                AmountTotal = payment.Payment.Amount,
                OperationType = POSReceiptOperationType.Selling,
                Items = new List<POSReceiptItemEntry>()
                {
                    new POSReceiptItemEntry()
                    {
                        UnitName = servicePayment.ProductName,
                        UnitPrice = unitPrice,
                        Quantity = 1,
                        ItemType = ItemEntryType.Service,
                        PaymentType = FiscalPrinterPaymentTypes.PrePayment
                    }
                }
            };
            return ReceiptGenerateResult.Create(receipt);
        }

        /// <summary>
        /// Generates a fiscal receipt for the return of a deposit payment with the specified ID.
        /// </summary>
        /// <param name="refundDepositPaymentId">The ID of the deposit payment for which to generate the fiscal receipt.</param>
        /// <param name="cx">The database context to use for loading related entities and modifying data.</param>
        /// <param name="ct">A cancellation token to use for cancelling the operation.</param>
        /// <returns>
        /// A task that represents the asynchronous operation. The task result contains the generated receipt generation result.
        /// </returns>
        private async Task<ReceiptGenerateResult> DepositReturnReceiptAsync(int refundDepositPaymentId, DefaultDbContext cx, CancellationToken ct = default)
        {
            var refundDepositPayment = await cx.RefundDepositPayments
                .Include(x => x.CreatedBy)
                .Include(x => x.DepositTransaction).ThenInclude(x => x.Invoice).ThenInclude(x => x.InvoiceLines)
                .SingleAsync(h => h.Id == refundDepositPaymentId);

            string invoiceCashierTin = null;
            string invoiceCashierName = null;
            var createdByOperator = refundDepositPayment.CreatedBy;
            if (createdByOperator != null)
            {
                invoiceCashierTin = createdByOperator.Tin;
                invoiceCashierName = createdByOperator.FirstName;
            }

            // The refund names its item after the original deposit's first time-based service
            // line. If there is none, the method throws, which ends in InternalError just as it
            // does for a deposit sale.
            var servicePayment = refundDepositPayment.DepositTransaction.Invoice.InvoiceLines.Where(IsService)
                .FirstOrDefault(l => l is Entities.InvoiceLineTime || l is Entities.InvoiceLineTimeFixed || l is Entities.InvoiceLineSession);
            if (servicePayment == null)
            {
                throw new InvalidOperationException();
            }

            decimal taxRate = refundDepositPayment.Tax;
            // Uses the same tax-inclusive extraction as the deposit sale. For example, a 60 refund
            // at 20 percent gives a unit price of 50, while AmountTotal stays at the gross 60.
            decimal unitPrice = refundDepositPayment.Amount - (refundDepositPayment.Amount * taxRate / (taxRate + 100));
            // taxes are included in the payment

            // if all close-lines are deposits - then group them all into single service item
            var receipt = new POSReceipt
            {
                TaxSystemType = (FiscalPrinterTaxSystemTypes)FinancialConfiguration.ServicesTaxSystemType,
                CustomerCashierName = invoiceCashierName,
                CustomerCashierTin = invoiceCashierTin,
                DiscountCash = 0,
                AmountCash = 0,
                AmountCard = 0,
                AmountTotal = refundDepositPayment.Amount,
                OperationType = POSReceiptOperationType.Returning,
                Items = new List<POSReceiptItemEntry>()
                {
                    new POSReceiptItemEntry()
                    {
                        UnitName = servicePayment.ProductName,
                        UnitPrice = unitPrice,
                        Quantity = 1,
                        ItemType = ItemEntryType.Service,
                        PaymentType = FiscalPrinterPaymentTypes.PrePayment
                    }
                }
            };
            return ReceiptGenerateResult.Create(receipt);
        }

        /// <summary>
        /// Generates a fiscal receipt for the amount of a register transaction with the specified ID.
        /// </summary>
        /// <param name="registerTransactionId">The ID of the register transaction for which to generate the fiscal receipt.</param>
        /// <param name="cx">The database context to use for loading related entities and modifying data.</param>
        /// <param name="ct">A cancellation token to use for cancelling the operation.</param>
        /// <returns>
        /// A task that represents the asynchronous operation. The task result contains the generated receipt generation result.
        /// </returns>
        private async Task<ReceiptGenerateResult> RegisterTransactionReceiptAsync(int registerTransactionId, DefaultDbContext cx, CancellationToken ct)
        {
            var transaction = await cx.DemandFindEntityAsync<Entities.RegisterTransaction>(registerTransactionId, ct);

            var receipt = new POSTransactionReceipt()
            {
                Type = (transaction.Type == RegisterTransactionType.Income
                ? FiscalPrinterTransactionTypes.IncomeCashTransaction
                : FiscalPrinterTransactionTypes.ExpenseCashTransaction),
                Amount = transaction.Amount,
            };
            return ReceiptGenerateResult.Create(receipt);
        }

        /// <summary>
        /// Splits the lines of an invoice into service or product lines and returns a list of POSReceiptItemEntry objects.
        /// </summary>
        /// <param name="invoice">The invoice to split into lines.</param>
        /// <param name="lineType">The type of lines to split the invoice into (service or product).</param>
        /// <returns>
        /// A list of POSReceiptItemEntry objects representing the invoice lines. 
        /// The POSReceiptItemEntry objects have had their UnitName, UnitPrice, Quantity, ItemType, 
        /// PaymentType and Mark properties set.
        /// </returns>
        private List<POSReceiptItemEntry> SplitInvoiceLines(Entities.Invoice invoice, ItemEntryType lineType)
        {
            // Lines that belong to a bundle (BundleLineId set) are left out, so only the top-level
            // lines are printed. A line that is not InvoiceLineExtended gives null here, which
            // does not equal true, so it is kept.
            var invoiceLinesOfType = invoice.InvoiceLines
                .Where((a) => (a as Entities.InvoiceLineExtended)?.BundleLineId.HasValue != true)
                .Where((a) => IsService(a) == (lineType == ItemEntryType.Service));

            return invoiceLinesOfType
                .Select(a =>
                    new POSReceiptItemEntry()
                    {
                        UnitName = a.ProductName,
                        UnitPrice = (a is Entities.InvoiceLineTime || a is Entities.InvoiceLineTimeFixed || a is Entities.InvoiceLineSession) ? Math.Round(a.Total, 2) : a.UnitPrice,
                        Quantity = (a is Entities.InvoiceLineTime || a is Entities.InvoiceLineTimeFixed || a is Entities.InvoiceLineSession) ? 1 : (int)a.Quantity,
                        ItemType = (lineType == ItemEntryType.Product) ? ItemEntryType.Product : ItemEntryType.Service,
                        PaymentType = FiscalPrinterPaymentTypes.FullPayment,
                        Mark = (a is Entities.InvoiceLineProduct productLine) ? productLine.OrderLine?.Mark : string.Empty
                    })
                .ToList();
        }

        /// <summary>
        /// Determines whether an InvoiceLine instance contains a service or product line.
        /// </summary>
        /// <param name="invoiceLine">The InvoiceLine instance to check.</param>
        /// <returns>
        /// <c>true</c> if the invoiceLine parameter is a time, fixed time or session line,
        /// or a product line whose product is ordered as a service; otherwise <c>false</c>.
        /// </returns>
        private static bool IsService(Entities.InvoiceLine invoiceLine)
        {
            if ((invoiceLine is Entities.InvoiceLineTime || invoiceLine is Entities.InvoiceLineTimeFixed || invoiceLine is Entities.InvoiceLineSession))
            {
                return true;
            }
            else if ((invoiceLine as Entities.InvoiceLineProduct)?.Product.OrderOptions.HasFlag(OrderOptionType.Service) == true)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns an awaited <see cref="Task"/> that, when complete, contains the <see cref="FiscalPrinterCashier"/>
        /// to show on a fiscal receipt for the given entity.
        /// </summary>
        /// <param name="createdByOperator">The entity whose creating operator is the cashier.</param>
        /// <param name="cx">The database context to use for retrieving related data.</param>
        /// <param name="ct">A cancellation token to use for cancelling the operation.</param>
        /// <returns>An awaited <see cref="Task"/> that, when complete, contains the cashier; "System" when no operator is known.</returns>
        private async Task<FiscalPrinterCashier> FiscalReceiptCahierAsync(
            Entities.CreatedByOperatorBase createdByOperator,
            DefaultDbContext cx,
            CancellationToken ct = default
            )
        {
            ThrowIfContextIsNull(cx);
            // When the entity is itself a user operator, it is the cashier. Otherwise its
            // CreatedBy is used and is loaded if it is not already present.
            Entities.UserOperator createdBy = createdByOperator as Entities.UserOperator;
            if (createdBy == null)
            {
                if (createdByOperator.CreatedBy == null)
                {
                    await cx.Entry(createdByOperator).Reference(x => x.CreatedBy).LoadAsync(ct);
                }
                createdBy = createdByOperator.CreatedBy;
            }

            if (createdBy == null)
            {
                return new FiscalPrinterCashier()
                {
                    Name = "System"
                };
            }
            // The joined name is never empty because of the space, so the username fallback is
            // used only when the name parts give a non-blank result. If both parts are null, the
            // name is a single space, which counts as blank, and the username is used.
            var userFullName = createdBy.FirstName + " " + createdBy.LastName;
            var cashierName = string.IsNullOrWhiteSpace(userFullName) ? createdBy.Username : userFullName;
            return new FiscalPrinterCashier()
            {
                Name = cashierName
            };
        }

        /// <summary>
        /// Prints a fiscal receipt for the given entity and receipt type within a database transaction.
        /// </summary>
        /// <param name="entityId">The ID of the entity for which to print the fiscal receipt.</param>
        /// <param name="receiptType">The type of fiscal receipt to print.</param>
        /// <param name="receiptOverride">Whether to override the receipt print status.</param>
        /// <param name="ensureOpenShift">Whether to ensure that a shift is open before printing the receipt.</param>
        /// <param name="saveChanges">Whether to save changes to the database after printing the receipt.</param>
        /// <param name="cx">The database context to use for retrieving related data and saving changes.</param>
        /// <param name="ct">A cancellation token to use for cancelling the operation.</param>
        /// <exception cref="FiscalPrinterException">
        /// Thrown if there is an internal error with the fiscal printer (error code 5),
        /// if there is no signature (error code 6),
        /// if there are multiple tax systems (error code 7),
        /// if there are deposits mixed with other payments (error code 8),
        /// if there are deposits that do not match services (error code 9).
        /// </exception>
        private async Task PrintFiscalReceiptWithinDbTransactionAsync(int entityId, FiscalReceiptType receiptType, bool receiptOverride, bool ensureOpenShift, bool saveChanges, DefaultDbContext cx, CancellationToken ct = default)
        {
            ThrowIfContextIsNull(cx);

            // When fiscal printing is off, or no global tax system is set, nothing is printed and
            // no status is recorded.
            if (!IsPrintingFiscalReceipts)
            {
                return;
            }

            // An override skips printing entirely and records the receipt as Skipped.
            if (receiptOverride)
            {
                await FiscalReceiptSetPrintStatusAsync(entityId, receiptType, FiscalReceiptPrintStatus.Skipped, saveChanges, cx, ct);
                return;
            }

            int? registerId = GetCurrentRegister();
            int? operatorId = CurrentThreadOperatorId;

            int? shiftId = null;
            // A shift is looked up only when there is a current operator. Without one, the shift
            // stays null on the records created here.
            if (operatorId != null)
            {
                shiftId = await ShiftGetActiveAsync(operatorId.Value, cx, ct);
            }

            if (ensureOpenShift)
            {
                await FiscalPrinterEnsureShiftAsync(ct);
            }

            var res = await FiscalReceiptGenerateAsync(entityId, receiptType, cx, ct);

            if (res.Status != Models.ReceiptGenerateState.Sucess)
            {
                Logger.LogTrace("Fiscal receipt generated with status : {status}", res.Status);
            }

            switch (res.Status)
            {
                case Models.ReceiptGenerateState.Sucess:
                    {
                        // Only invoice sales and returns may split into several receipts, one per
                        // tax system. For any other type, more than one receipt breaks that rule
                        // and stops the print.
                        if (receiptType != FiscalReceiptType.InvoiceSale && receiptType != FiscalReceiptType.InvoiceReturn && res.Receipts.Count() > 1)
                        {
                            throw new InvalidOperationException();
                        }

                        // All receipts of an invoice are sent to the printer at once. A failed
                        // print is skipped when records are made, and the entity is then marked
                        // Skipped instead of Printed.
                        Task<ReceiptPrintResult>[] printTasks = res.Receipts.Select(receipt => FiscalReceiptPrintAsync(receipt, ct: ct)).ToArray();
                        var results = await Task.WhenAll(printTasks);
                        foreach (var result in results)
                        {
                            if (!result.IsFailed)
                            {
                                FiscalPrinterTaxSystemTypes? taxSystemType = null;
                                if (result.Receipt is POSReceiptWithCashier receipt)
                                {
                                    taxSystemType = receipt.TaxSystemType;
                                }
                                var taxData = result.PrintResult;
                                // A fiscal receipt record is created for each receipt that
                                // printed. Its tax system is known only for cashier receipts, and
                                // stays null for register transactions.
                                var fiscalReceipt = await FiscalReceiptCreateAsync(receiptType, taxSystemType, taxData.DocumentNumber, taxData.FiscalSign, shiftId, registerId, operatorId, null, cx, true, ct: ct);

                                switch (receiptType)
                                {
                                    case FiscalReceiptType.RegisterTransactionIncome:
                                    case FiscalReceiptType.RegisterTransactionExpense:
                                        break;

                                    case FiscalReceiptType.InvoiceSale:
                                    case FiscalReceiptType.InvoiceReturn:
                                        {
                                            // create new fiscal receipt; binding to sale
                                            cx.InvoiceFiscalReceipts.Add(new Entities.InvoiceFiscalReceipt()
                                            {
                                                ShiftId = shiftId,
                                                RegisterId = registerId,
                                                InvoiceId = entityId,
                                                FiscalReceipt = fiscalReceipt
                                            });
                                        }
                                        break;

                                    case FiscalReceiptType.DepositSale:
                                        {
                                            var payment = await cx.DemandFindEntityAsync<Entities.DepositPayment>(entityId, ct);
                                            payment.FiscalReceiptId = fiscalReceipt.Id;
                                            // Only FiscalReceiptId is flagged as modified, so this
                                            // update does not write back the other columns of the
                                            // payment.
                                            cx.Entry(payment).Property(e => e.FiscalReceiptId).IsModified = true;
                                        }
                                        break;

                                    case FiscalReceiptType.DepositReturn:
                                    case FiscalReceiptType.DepositReturnPartial:
                                        {
                                            var refund = await cx.DemandFindEntityAsync<Entities.RefundDepositPayment>(entityId, ct);
                                            refund.FiscalReceiptId = fiscalReceipt.Id;
                                            // As with the deposit payment, only the link column of
                                            // the refund is marked for saving.
                                            cx.Entry(refund).Property(e => e.FiscalReceiptId).IsModified = true;
                                        }
                                        break;

                                    default:
                                        break;
                                }
                            }
                        }
                        // The print status is written once, after every receipt has been handled:
                        // Printed only when none failed. Whether it is saved right away depends on saveChanges.
                        await FiscalReceiptSetPrintStatusAsync(entityId, receiptType, results.Any(r => r.IsFailed) ? FiscalReceiptPrintStatus.Skipped : FiscalReceiptPrintStatus.Printed, saveChanges, cx, ct);
                    }
                    break;

                case Models.ReceiptGenerateState.NotRequired:
                    break;

                case Models.ReceiptGenerateState.InternalError:
                    // throw
                    throw new FiscalPrinterException(FiscalPrinterExceptionErrorCode.InternalError);

                case Models.ReceiptGenerateState.NoSignature:
                    // throw
                    throw new FiscalPrinterException(FiscalPrinterExceptionErrorCode.NoSignature);

                case Models.ReceiptGenerateState.MultipleTaxSystems:
                    // throw
                    throw new FiscalPrinterException(FiscalPrinterExceptionErrorCode.MultipleTaxSystems);

                case Models.ReceiptGenerateState.DepositsMixedWithOtherPayments:
                    // throw
                    throw new FiscalPrinterException(FiscalPrinterExceptionErrorCode.DepositsMixedWithOtherPayments);

                case Models.ReceiptGenerateState.DepositsNotMatchServices:
                    // throw
                    throw new FiscalPrinterException(FiscalPrinterExceptionErrorCode.DepositsNotMatchServices);

                default:
                    break;
            }
        }
    }
}
