/*
 * Builds reporting data from stored invoices. GetInvoicePaymentsByDates returns one payment DTO
 * per invoice and GetInvoiceProductsByDates returns one DTO per sold line, both for an inclusive
 * time range with optional operator and register filters. Both first fetch the matching invoice
 * ids, then stream the no-tracking entities with their navigations loaded, look up cashier and
 * register names row by row, and sort the result by timestamp in memory. EnsureFillReportData
 * compares stored InvoicesPayments rows with qualifying invoices and, on a count mismatch,
 * regenerates the payments in an in-memory sandbox and writes them back.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Core.BaseModels;
using Gizmo.DAL.Entities;
using Gizmo.Server.Models;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Shared;
using Gizmo.Web.Api.Models;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using ServerService.Reporting;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.Arm;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using Environment = System.Environment;

namespace ServerService
{
    [Export(typeof(IGizmoService))]
    [Export(typeof(IHostService))]
    [Export(typeof(ILicenseManagmentService))]
    [Export(typeof(IConfigurableService))]
    [Export(typeof(IUserService))]
    [Export(typeof(IGizmoServiceLog))]
    [Export(typeof(IDBRepository))]
    [Export]
    [Export(typeof(IGizmoDbContextProvider))]
    [Export(typeof(IGizmoDbContextProviderConcrete))]
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Возвращает значения продаж по датам
        /// </summary>
        public async Task<List<InvoicePaymentDTO>> GetInvoicePaymentsByDates(GizmoDbContext context, DateTime dateFrom, DateTime dateTo, int? operatorId, int? registerId)
        {
            // Filled from inside the ForEachAsync callback below, so the list only holds rows once
            // that await completes.
            List<InvoicePaymentDTO> results = new List<InvoicePaymentDTO>();
            // A null operatorId or registerId disables that filter, and both range ends are
            // inclusive. For example, operatorId null with registerId 3 keeps invoices from any
            // operator on register 3. Only the four invoice types listed here are kept.
            IQueryable<int> profuctsQuery = context.Invoices.Where(m =>
             (
               (operatorId == null || operatorId == m.OperatorId))
                   && ((registerId == null || registerId == m.RegisterId)
                   && m.Timestamp >= dateFrom && m.Timestamp <= dateTo)
                   &&
                   (m.TransactionType.InvoiceType == Gizmo.DAL.Core.BaseModels.InvoiceTypesEnum.Invoice || m.TransactionType.InvoiceType == InvoiceTypesEnum.Increment || m.TransactionType.InvoiceType == InvoiceTypesEnum.Refund || m.TransactionType.InvoiceType == InvoiceTypesEnum.CreditNote)
               ).Select(m => m.Id);

            // The ids are materialized here, so the second query's Contains filter is limited to
            // exactly this set.
            int[] productIds = await profuctsQuery.ToArrayAsync();

            // AsNoTracking keeps the loaded invoices out of the context's change tracker, because
            // they are only read.
            var invoices = context.Invoices
                            .Include(m => m.RecievedCash)
                            .Include(m => m.TransactionType)
                            .Where(m => productIds.Contains(m.Id))
                            .AsNoTracking();

            // InvoiceCards is included several times because one ThenInclude chain follows a
            // single navigation. Each repeat adds another branch: the offsets' from and to payment
            // systems, and the payment system currency.
            invoices = invoices
            .Include(m => m.InvoiceCards)
            .ThenInclude(m => m.PaymentSystem)
            .ThenInclude(m => m.Offsets)
            .ThenInclude(m => m.OffsetFromPaymentSystem)
                            .ThenInclude(m => m.Currency)
                            .Include(m => m.InvoiceCards)
                            .ThenInclude(m => m.PaymentSystem)
                            .ThenInclude(m => m.Offsets)
                             .ThenInclude(m => m.OffsetToPaymentSystem)

            .Include(m => m.InvoiceCertificates)
            .ThenInclude(m => m.CertificateValue)
            .Include(m => m.InvoiceCertificates)
            .ThenInclude(m => m.CertificateCurrency)

             .Include(m => m.InvoiceCards)
             .ThenInclude(m => m.PaymentSystem)
             .ThenInclude(m => m.Currency);

            // Only cashier-level users are searched, so an invoice whose operator is not a cashier
            // gets a null OperatorName. The query is not run here; each FirstOrDefault in the loop
            // runs it again against the database.
            var operatorNames = context.Users.Where(m => m.AccessLevel == AccessLevel.Cashier).AsNoTracking();

            // Not filtered; like the operator query, it is executed once per invoice inside the
            // loop.
            var registerNames = context.RegisterUnits.AsNoTracking();

            // The callback is synchronous, so every per-row lookup inside it blocks until it
            // returns.
            await invoices.ForEachAsync(m =>
            {
                // The null-conditional yields null when no matching user exists, instead of
                // throwing.
                var operatorName = operatorNames.FirstOrDefault(mOper => mOper.Id == m.OperatorId)?.UserName;

                var registerName = registerNames.FirstOrDefault(mReg => mReg.Id == m.RegisterId)?.Name;

                // Null when the invoice has no certificate or the certificate has no value record.
                var certificateCode = m.InvoiceCertificates?.CertificateValue?.CertificateCode;
                InvoicePaymentDTO pdto = new InvoicePaymentDTO()
                {
                    InvoiceId = m.Id,
                    OperatorId = m.OperatorId,
                    OperatorName = operatorName,
                    RegisterId = m.RegisterId,
                    RegisterName = registerName,
                    Timestamp = m.Timestamp,
                    TransactionType = m.TransactionType.InvoiceType,

                    InvoiceGuid = m.Guid,
                    ClientGuid = m.ClientGuid,

                    CertificateCode = certificateCode,

                    Uin = m.Uin
                };
                // Receives the whole invoice entity, with the card and payment system navigations
                // included above.
                pdto.ConnectValueCardDescriptions(m);

                // These amounts are copied straight from the invoice columns after the card
                // descriptions are attached.
                pdto.CardValue = m.CardValue;
                pdto.CashValue = m.CashValue;
                pdto.CertificateAmount = m.CertificateAmount;
                pdto.CreditNoteAmount = m.CreditNoteAmount;
                pdto.LoyalityCardAmount = m.LoyalityCardAmount;
                pdto.LoyalityCardName = m.LoyalityCardName;
                pdto.LoyalityCardNumber = m.LoyalityCardNumber;
                pdto.RefundInvoiceGuid = m.RefundInvoiceGuid;

                results.Add(pdto);
            });

            // OrderBy is stable, so invoices with equal timestamps keep the order in which the
            // database returned them.
            List<InvoicePaymentDTO> orderProductDTOsNew = results.OrderBy(m => m.Timestamp).ToList();

            return orderProductDTOsNew;
        }

        /// <summary>
        /// Возвращает строки продаж по датам
        /// </summary>
        public async Task<List<InvoiceLineDTO>> GetInvoiceProductsByDates(GizmoDbContext context, DateTime dateFrom, DateTime dateTo, int? operatorId, int? registerId)
        {
            List<InvoiceLineDTO> results = new List<InvoiceLineDTO>();
            // Unlike the payments query, no invoice type filter is applied, so lines of every
            // transaction type are returned.
            IQueryable<int> profuctsQuery = context.Invoices.Where(m =>
             (
               (operatorId == null || operatorId == m.OperatorId))
                   && ((registerId == null || registerId == m.RegisterId)
                   && m.Timestamp >= dateFrom && m.Timestamp <= dateTo)
               ).Select(m => m.Id);

            int[] productIds = await profuctsQuery.ToArrayAsync();

            // Sale lines are selected by their parent invoice id, so one invoice can contribute
            // several rows.
            var linesQuery = context.ProductSalesHistories.Where(m => productIds.Contains(m.InvoiceId)).AsNoTracking();

            // The parent invoice supplies the operator, register, timestamp, GUIDs and transaction
            // type for each line.
            linesQuery = linesQuery.Include(m => m.Invoice).ThenInclude(m => m.TransactionType);
            linesQuery = linesQuery.Include(m => m.ProductValue);
            // CustomsData is only read when CustomsDataHistoryId is set, as in the initializer
            // below.
            linesQuery = linesQuery.Include(m => m.CustomsData);

            // Same cashier-only lookup as in the payments method. It runs once per sale line.
            var operatorNames = context.Users.Where(m => m.AccessLevel == AccessLevel.Cashier).AsNoTracking();

            var registerNames = context.RegisterUnits.AsNoTracking();

            await linesQuery.ForEachAsync(m =>
            {
                var operatorName = operatorNames.FirstOrDefault(mOper => mOper.Id == m.Invoice.OperatorId)?.UserName;

                var registerName = registerNames.FirstOrDefault(mReg => mReg.Id == m.Invoice.RegisterId)?.Name;

                // Runs one extra query per line. A line with no additional fields gets an empty
                // array, not null.
                string[] fieldsArray = context.ReceiptLinesAdditionalFieldsHistories.Where(mP => mP.ProductSalesHistoryId == m.Id).Select(mP => mP.TextData).ToArray();
                // ReceiptId and ReceiptGuid take the sale line's own Id and Guid, while InvoiceId
                // and InvoiceGuid come from the parent invoice.
                InvoiceLineDTO pdto = new InvoiceLineDTO()
                {
                    ProductValueId = m.ProductValueId,
                    ProductValueName = m.ProductValue.Name,
                    ProductValueSKU = m.ProductValue.SKU,

                    EstimatedBasedOnWholesalePrice = m.EstimatedBasedOnWholesalePrice,
                    InvoiceId = m.InvoiceId,
                    OperatorId = m.Invoice.OperatorId,
                    OperatorName = operatorName,
                    CreditCount = m.CreditCount,
                    CreditEstimatedWholesalePriceInSellingCurrency = m.CreditEstimatedWholesalePriceInSellingCurrency,
                    CreditSaleAmountInPriceCurrency = m.CreditSaleAmountInPriceCurrency,
                    ReceiptId = m.Id,
                    ReceiptGuid = m.Guid,
                    RegisterId = m.Invoice.RegisterId,
                    RegisterName = registerName,
                    SaleAmountInPriceCurrency = m.SaleAmountInPriceCurrency,
                    Timestamp = m.Invoice.Timestamp,
                    TransactionType = m.Invoice.TransactionType.InvoiceType,
                    WholesalePriceInSellingCurrency = m.WholesalePriceInSellingCurrency,
                    SellingCurrencyId = m.CurrencyId,
                    WDASCustomsData = m.CustomsDataHistoryId == null ? null : new WDASCustomsData
                    {
                        Gate = m.CustomsData.Gate,
                        GateNum = m.CustomsData.GateNum,
                        ResWeighing = m.CustomsData.ResWeighing
                    },
                    SaleAmountCredit = m.SaleAmountCredit,
                    PriceCurrencyDiscount = m.PriceCurrencyDiscount,
                    SaleAmountMinusDiscountInCredit = m.SaleAmountMinusDiscountInCredit,
                    SaleAmountMinusDiscountInPriceCurrency = m.SaleAmountMinusDiscountInPriceCurrency,

                    InvoiceGuid = m.Invoice.Guid,
                    ClientGuid = m.Invoice.ClientGuid,

                    ReceiptLinesAdditionalFieldsHistories = fieldsArray
                };
                // Card descriptions come from the parent invoice, so all lines of one invoice get
                // the same descriptions.
                pdto.ConnectValueCardDescriptions(m.Invoice);

                results.Add(pdto);
            });

            // Lines are sorted by their invoice timestamp, so lines of the same invoice keep their
            // database order relative to each other.
            List<InvoiceLineDTO> orderProductDTOsNew = results.OrderBy(m => m.Timestamp).ToList();

            return orderProductDTOsNew;

        }

        /// <summary>
        /// Being async void, the caller gets no task to await, so every failure has to be handled
        /// by the catch below.
        /// </summary>
        public async void EnsureFillReportData()
        {
            try
            {
                using GizmoDbContext context = GetGizmoDbContext();
                {
                    // The expected count uses the same four invoice types as
                    // GetInvoicePaymentsByDates, and also requires a non-null transaction type.
                    var productsCount = context.InvoicesPayments.Count();
                    var countExpects = context.Invoices.Where(m => m.TransactionType != null &&
                    (m.TransactionType.InvoiceType == InvoiceTypesEnum.Invoice || m.TransactionType.InvoiceType == InvoiceTypesEnum.Increment || m.TransactionType.InvoiceType == InvoiceTypesEnum.Refund || m.TransactionType.InvoiceType == InvoiceTypesEnum.CreditNote)).Count();

                    // Only the counts are compared. A difference in either direction starts the
                    // fill, while equal counts are taken as already filled.
                    if (productsCount != countExpects)
                    {
                        RootLogWriter.Current.Logger.Information("Dependign data is not filled, filling . . .");


                        // The fill runs on in-memory collections, not on the context, so the
                        // generation logic works only from the data loaded below.
                        SandboxAppDbContextFlow sandboxAppDbContextFlow = new SandboxAppDbContextFlow();

                        // Starts empty; EnsureFillInvoicesPayments adds the generated rows to it.
                        sandboxAppDbContextFlow.InvoicesPayments = new ObservableCollection<InvoicesPayment>();

                        // Loaded without tracking, so reading these invoices adds nothing to the
                        // change tracker that is logged later.
                        sandboxAppDbContextFlow.Invoices =
                        new ObservableCollection<Invoice>(
                            context.Invoices.Where(m => m.TransactionType != null &&
                            (m.TransactionType.InvoiceType == InvoiceTypesEnum.Invoice || m.TransactionType.InvoiceType == InvoiceTypesEnum.Increment || m.TransactionType.InvoiceType == InvoiceTypesEnum.Refund || m.TransactionType.InvoiceType == InvoiceTypesEnum.CreditNote)).AsNoTracking());

                        // Loaded through the same include helper used for client-side currency
                        // history.
                        sandboxAppDbContextFlow.CurrenciesHistory =
                        new ObservableCollection<CurrencyHistory>(
                            context.CurrenciesHistory
                            .IncludeForCurrencyHistoryInClient()
                            .AsNoTracking());

                        // Register units are loaded through their own client-side include helper.
                        sandboxAppDbContextFlow.RegisterUnits = new ObservableCollection<RegisterUnit>(
                            context.RegisterUnits
                            .IncludeForRegisterUnitInClient()
                            .AsNoTracking());

                        // Replaces the collection with a timestamp-ordered sequence, so the fill
                        // walks the invoices chronologically.
                        sandboxAppDbContextFlow.Invoices = sandboxAppDbContextFlow.Invoices.OrderBy(m => m.Timestamp);
                        // Reads Invoices, CurrenciesHistory and RegisterUnits from the sandbox and
                        // fills its InvoicesPayments.
                        sandboxAppDbContextFlow.EnsureFillInvoicesPayments(RootLogWriter.Current.Logger);

                        // The generated rows are handed to the real context through AddRangeBuble,
                        // together with the entity type and logger.
                        await context.AddRangeBuble<InvoicesPayment>(sandboxAppDbContextFlow.InvoicesPayments, typeof(InvoicesPayment), RootLogWriter.Current.Logger);

                        // The change tracker's long debug view shows the entries the context still
                        // holds after the insert.
                        RootLogWriter.Current.Logger.Information($"For migration left changes :" + context.ChangeTracker.DebugView.LongView);
                        RootLogWriter.Current.Logger.Information("Dependign data is filled");
                    }
                    else
                    {
                        // Logged when the counts already match, so the log shows the same final
                        // message on both paths.
                        RootLogWriter.Current.Logger.Information("Dependign data is filled");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown; because the method is async void, no
                // caller could observe them anyway.
                RootLogWriter.Current.Logger.Error(ex);
            }
        }
    }
}
