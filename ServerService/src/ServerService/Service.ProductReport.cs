
/*
 * Builds reporting data from the database: a filtered, cursor-paged list of payment intents, a
 * per-product sales report, and the stock figures of a single product or bundle. The product
 * report takes invoice lines from two sources on each invoice, the EssMachine lines and the
 * regular invoice lines. It filters them against the optional product id and can expand bundle
 * contents. When a date range is given it prepares empty graph buckets, then hands everything to
 * ProcessReportInvoices for totals and chart values. Stock transactions can be appended afterwards
 * from a second context.
 */
using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Shared;
using Gizmo.Web.Api.Models;

using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.Tokens;

using Newtonsoft.Json;
using Newtonsoft.Json.Bson;

using ServerService.Reporting;
using ServerService.Reporting.Reports;
using ServerService.Reporting.Reports.Users;


using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using System.Linq.Expressions;
using System.Net.Security;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;

namespace ServerService;

public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
{
    /// <summary>
    /// Each filter that is set narrows the same query in turn, with both date bounds inclusive.
    /// Nothing runs against the database until PaginateAsync.
    /// </summary>
    public async Task<PagedList<PaymentIntentModel>> GetPaymentIntents(Gizmo.Web.Api.Models.PaymentIntentsFilter filter)
    {
        using var context = GetDbNonProxyContext();
        var intents = context.PaymentIntents.AsQueryable();

        if (filter.DateFrom.HasValue)
            intents = intents.Where(a => a.CreatedTime >= filter.DateFrom.Value);

        if (filter.DateTo.HasValue)
            intents = intents.Where(a => a.CreatedTime <= filter.DateTo.Value);

        if (filter.State.HasValue)
            intents = intents.Where(a => (int)a.State == (int)filter.State.Value);

        if (filter.UserId.HasValue)
            intents = intents.Where(a => a.UserId == filter.UserId.Value);

        var list = await intents.PaginateAsync(filter);

        var dataProcessed = new List<PaymentIntentModel>();
        foreach (var item in list.Data)
        {
            dataProcessed.Add(PaymentIntentEntityToDTO(item));
        }

        // The cursors from the entity page are copied unchanged, so a caller can pass them back to
        // continue paging.
        return new PagedList<PaymentIntentModel>(dataProcessed)
        {
            PrevCursor = list.PrevCursor,
            NextCursor = list.NextCursor
        };
    }

    public async Task<ProductReportDTO> GetProductReport(ProductReportFilterDTO filters)
    {
        UserMember userMemberCreatedBy = await GetUserMemberCreatedBy();
        // May be null; it is replaced later when both Start and End are set.
        ProductBase? product = await FindProductBase(filters.ProductId, userMemberCreatedBy);

        var invoiceLines = new List<InvoiceLineDTO>();
        var dates = new List<DateTime>();
        var graphLabels = new Dictionary<DateTime, decimal>();
        var graphCounts = new Dictionary<DateTime, decimal>();
        // These defaults stay in force when no date range is given, and the graph dictionaries
        // then stay empty.
        var period = ReportChartPeriodType.Daily;
        var firstDayOfWeek = DayOfWeek.Saturday;

        using (var context = GetDbNonProxyContext())
        {
            var invoices = await GetInvoices(filters, context);

            foreach (var inv in invoices)
            {
                // A missing EssMachine or line list falls back to an empty list, so the invoice
                // just contributes no lines here.
                foreach (var essLine in inv.EssMachine?.EssMachineSarfiats ?? new List<EssMachineSarfiat>())
                {
                    // A null ProductId prints as an empty string, so the last two tests apply only
                    // when no product is chosen. With a product id, lines of other products or
                    // with Kasar of zero or less are dropped. Without one, lines with no Price or
                    // with Kasar of zero or less are dropped.
                    if ((filters.ProductId.HasValue && essLine.Kasar <= 0) || (filters.ProductId.HasValue && essLine.ProductId != filters.ProductId) || (string.IsNullOrEmpty(filters.ProductId.ToString()) && essLine.Price == null) || (string.IsNullOrEmpty(filters.ProductId.ToString()) && essLine.Kasar <= 0))
                        continue;

                    // The null second argument marks this as a top-level line; bundle children
                    // below pass essLine as their parent.
                    var essInvoiceLine = new InvoiceLineDTO(inv.EssMachine?.Station, null, essLine, inv, inv.User?.UserName, inv.User?.Availability?.Member.FullName);
                    invoiceLines.Add(essInvoiceLine);

                    if (essInvoiceLine.Package)
                    {
                        // Bundle components are added only when IncludeBundles is true; null
                        // counts as not set.
                        if (filters.IncludeBundles == true)
                        {
                            foreach (var essBnddle in essLine.EssMachineSarfiatBundles ?? new List<EssMachineSarfiatBundle>())
                            {
                                invoiceLines.Add(new InvoiceLineDTO(inv.EssMachine?.Station, essLine, essBnddle, inv, inv.User?.UserName, inv.User?.Availability?.Member.FullName));
                            }
                        }
                    }
                }

                foreach (var line in inv.InvoiceLines ?? new List<InvoiceLine>())
                {
                    // Example: Qty 2, Sale 5, Discount 10 gives 0, and the line is skipped when no
                    // product id is set. A null Sale makes the total null, which is not 0, so that
                    // line falls through to the next test.
                    var lineTotal = (line.Qty * line.Sale) - line.Discount;

                    if (!filters.ProductId.HasValue && lineTotal == 0)
                        continue;

                    if ((filters.ProductId.HasValue && line.Qty <= 0) || (filters.ProductId.HasValue && line.ProductId != filters.ProductId) || (string.IsNullOrEmpty(filters.ProductId.ToString()) && line.Sale == null) || (string.IsNullOrEmpty(filters.ProductId.ToString()) && line.Qty <= 0))
                        continue;

                    var invoiceLine = new InvoiceLineDTO(inv.PosMachine?.Station, line, inv, inv.User?.UserName, inv.User?.Availability?.Member.FullName);
                    invoiceLines.Add(invoiceLine);

                    if (invoiceLine.Package)
                    {
                        if (filters.IncludeBundles == true)
                        {
                            foreach (var bnddle in line.InvoiceLineBundles ?? new List<InvoiceLineBundle>())
                            {
                                invoiceLines.Add(new InvoiceLineDTO(inv.PosMachine?.Station, line, bnddle, inv, inv.User?.UserName, inv.User?.Availability?.Member.FullName));
                            }
                        }
                    }
                }
            }
            // Graph buckets are built only when both ends of the range are present; otherwise the
            // chart stays empty.
            if (filters.Start.HasValue && filters.End.HasValue)
            {
                // Once a start and end date are given, the product is reloaded through this context by its
                // Id. This replaces the one found before, and is null when no ProductId is set.
                product = await context.ProductsBase.FindAsync(filters.ProductId);
                // These dates only feed the ReportDates label.
                dates.Add(filters.Start.Value);
                // End is known to be set here, as the block requires both Start and End.
                dates.Add(filters.End.Value);
                var quarters = Reporting.Graph.CalculateQuarters(filters.Start.Value, filters.End.Value);

                var totalHalfMonth = quarters.Sum(q => q.Days.Count);
                // Aims at about twelve buckets. Example: 90 days gives floor(7.5) = 7, so days are
                // grouped by RoundUpHalfMonthStart with 7. Twenty days gives 1, so every day is
                // its own key. Max keeps the value at least 1.
                var avgHalfMonth = Math.Max(Math.Floor((double)totalHalfMonth / 12), 1);

                graphLabels = quarters
                    .SelectMany(m => m.Days)
                    .OrderBy(dt => dt)
                    .GroupBy(m => avgHalfMonth > 1 ? Reporting.Graph.RoundUpHalfMonthStart(m, (int)avgHalfMonth) : m)
                    .ToDictionary(m => m.Key, m => 0m);

                // A separate copy, so filling counts does not change labels while both keep the
                // same keys.
                graphCounts = new Dictionary<DateTime, decimal>(graphLabels);
                period = filters.Period ?? ReportChartPeriodType.Daily;
                firstDayOfWeek = filters.FirstDayOfWeek ?? DayOfWeek.Saturday;
            }
        }

        // Runs after the first context is disposed, working only on the collected lines.
        var processedInvoices = await ProcessReportInvoices(invoiceLines, graphLabels, graphCounts, period, firstDayOfWeek, filters);

        // Product is left null for the venue product or when none was found. ReportDates applies
        // Distinct after formatting, so a one-day range shows a single date. Income leaves out
        // top-up lines. Outcome sums one of four amounts: both flags true uses TaxableAmount; tax
        // false with discount true uses TaxableAmountWithoutTax; tax true otherwise uses
        // TaxableAmountContainsDiscount; everything else uses
        // TaxableAmountContainsDiscountWithoutTax. This means a null IncludeTax with discount true
        // lands in the last case, not the second.
        var result = new ProductReportDTO()
        {
            Product = product is not null && product.Id != VenueProduct.Instance.Id ? ProductStockEntityToDTO(product as StockProduct) : null,

            ReportDates = string.Join(" - ", dates.OrderBy(m => m).Select(m => m.ToString("dd/MM/yyyy")).Distinct()),

            InvoiceLines = processedInvoices.lines.OrderBy(m => m.Invoice?.Id).ToList(),

            Income = processedInvoices.lines.Where(m => m.Product?.Id != (int?)SystemMenuProductType.Topup).Sum(m => m.NetAmount),

            Outcome = filters.IncludeTax == true && filters.IncludeDiscount == true ? processedInvoices.lines.Sum(m => m.TaxableAmount) : (filters.IncludeTax == false && filters.IncludeDiscount == true ? processedInvoices.lines.Sum(m => m.TaxableAmountWithoutTax) : (filters.IncludeTax == true ? processedInvoices.lines.Sum(m => m.TaxableAmountContainsDiscount) : processedInvoices.lines.Sum(m => m.TaxableAmountContainsDiscountWithoutTax))),

            GraphLabels = processedInvoices.labels,

            GraphValues = processedInvoices.counts,

            Period = period
        };

        if (filters.FetchStockTransactions)
        {
            using var context = GetDbNonProxyContext();

            var qry = context.StockTransactions.Where(m => m.ProductId == filters.ProductId);

            if (filters.Start.HasValue && filters.End.HasValue)
            {
                // Same inclusive bounds as the invoice query, applied only when both ends are set.
                qry = qry.Where(m => m.CreatedTime >= filters.Start && m.CreatedTime <= filters.End);
            }

            if (filters.UserId.HasValue)
            {
                qry = qry.Where(m => m.UserId == filters.UserId.Value);
            }

            // Ordering by Id makes the first element the lowest-Id transaction, which the start
            // amount below depends on.
            result.StockTransactions = await qry
                .OrderBy(m => m.Id)
                .Select(m => StockTransactionEntityToDTO(m))
                .ToListAsync();

            // The stock before the lowest-Id transaction in the result, or 0 when there are none.
            result.StockTransactionsStartAmount = (result.StockTransactions.FirstOrDefault()?.Before as decimal?) ?? 0;

            // Only positive changes count. Example: Before 10, After 15 adds 5, while Before 15,
            // After 12 adds nothing here.
            result.StockTransactionsIncreasedAmount = result.StockTransactions.Sum(m => m.After - m.Before <= 0 ? 0 : m.After - m.Before);

            // Only negative changes count, so this total is zero or negative. Example: Before 15,
            // After 12 adds -3.
            result.StockTransactionsDecreasedAmount = result.StockTransactions.Sum(m => m.After - m.Before >= 0 ? 0 : m.After - m.Before);

            // Taken from the product's current Stock rather than from the transactions. It uses
            // the product reloaded above when dates were set, otherwise the one from
            // FindProductBase.
            result.StockTransactionsEndAmount = product?.Stock;
        }
        return result;
    }

    /// <summary>
    /// Returns figures for a stock product directly. For a bundle it derives them from its
    /// components. For anything else, or an unknown id, it returns null.
    /// </summary>
    public async Task<ProductStockModel?> GetProductStock(int id)
    {
        using var context = GetDbNonProxyContext();

        var product = await context.ProductsBase.FindAsync(id);

        if (product is StockProduct)
        {
            // Indexes the result by id, so CalculateStocksInfo is expected to return an entry for
            // every id it is given.
            var stockInfo = (await StockHelper.CalculateStocksInfo(context, new[] { id }))[id];

            return new ProductStockModel
            {
                Stock = stockInfo.StockCount,
                PendingStock = stockInfo.PendingCount,
                SoldStock = stockInfo.SoldCount
            };
        }
        else
        {
            if (product is ProductBundle)
            {
                var bundledProducts = await context.BundleProducts
                    .Where(m => m.ProductBundleId == id).ToListAsync();

                var stocksInfo = await StockHelper.CalculateStocksInfo(context, bundledProducts.Select(m => m.ProductStockId).ToArray());

                // A bundle is limited by its scarcest component. Example: needing 2 of A with
                // stock 10 and 1 of B with stock 3 gives min(5, 3) = 3. Pending and sold counts
                // are derived the same way.
                var productBundleStockInfo = bundledProducts.Min(m => stocksInfo[m.ProductStockId].StockCount / m.Count);
                var productBundlePendingInfo = bundledProducts.Min(m => stocksInfo[m.ProductStockId].PendingCount / m.Count);
                var productBundleSoldInfo = bundledProducts.Min(m => stocksInfo[m.ProductStockId].SoldCount / m.Count);

                var bundledProductsModel = await ProductBundledEntitiesToDTOs(bundledProducts, context);

                return new ProductStockModel
                {
                    Stock = productBundleStockInfo,
                    SoldStock = productBundleSoldInfo,
                    PendingStock = productBundlePendingInfo,
                    BundledProducts = bundledProductsModel
                };
            }
            else
            {
                // Neither a stock product nor a bundle, including when FindAsync found nothing.
                return null;
            }

        }
    }
}
