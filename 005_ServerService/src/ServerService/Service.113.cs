using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.Hosting;
using ServerService.Reporting;
using SharedLib;
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;


namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Builds the products sales report for a period, optionally limited to one seller: one
        /// line per sale, grouped by tax group name, then per-product and per-category totals.
        /// </summary>
        public async Task<ProductsReportDTO> GetProductsReportAsync(ProductsReportFilterDTO filters)
        {
            using var context = GetDbNonProxyContext();
            var dto = new ProductsReportDTO();
            // The currency with DefId 0 is taken as the default; First throws if no such row
            // exists.
            var defaultCurrency = context.Currencies.First(x => x.DefId == 0);

            // All exchange tables are loaded once so each line can be converted in memory.
            var converter = new ProductAmountCalculator(defaultCurrency, context.ExchangeTables.ToList());
            var clubInfo = context.ClubInformation.AsNoTracking().First();
            List<InvoiceLineDTO> productsLines = null;
            // When a seller id is given, the user must exist; FirstAsync throws otherwise, so an
            // unknown id fails the whole report instead of returning an empty one.
            if (filters.SaleUserId != null)
            {
                var user = await context.UserMembers.FirstAsync(x => x.UserId == filters.SaleUserId);
                productsLines = (await CalculateProductsReportLinesAsync(context, filters.DateFrom, filters.DateTo, user.UserId));
            }
            else
            {
                productsLines = (await CalculateProductsReportLinesAsync(context, filters.DateFrom, filters.DateTo));
            }

            // Every product sale is loaded, not only those in the period, because the cash check
            // below compares each line against the whole table.
            var allProductSales = context.ProductSales.Include(x => x.Product.ProductCategory).AsNoTracking().ToArray();

            foreach (var line in productsLines)
            {
                // CalculateTotalCost returns a string; a null result is read as 0.0, and parsing
                // uses the invariant culture so the decimal point does not depend on the server
                // locale.
                var totalPrice = double.Parse(converter.CalculateTotalCost(Convert.ToDouble(line.SaleEntity.Price)) ?? "0.0", CultureInfo.InvariantCulture);

                var amountBonuses = line.SaleEntity.BonusPoints ?? 0;
                var amount = line.SaleEntity.Count;
                // True only for a sale with no order when some sale with the same product,
                // transaction and rate also has no order; the line itself usually matches, so any
                // orderless sale tends to count.
                var amountcash = line.SaleEntity.OrderId == null && allProductSales.Any(pst => pst.ProductDefId == line.SaleEntity.ProductDefId && pst.TransactionDefId == line.SaleEntity.TransactionDefId && pst.SelectedRateDefId == line.SaleEntity.SelectedRateDefId && pst.OrderId == null);
                // Only cash-back payments carry a count here; every other payment method gives 0.
                var amountCashBack = line.SaleEntity.ProductPaymentMethod == PaymentMethod.CashBack ? (int)line.SaleEntity.Count : 0;
                var category = line.Product.ProductCategory;
                var createdOn = line.SaleEntity.CreatedTime;
                var doubleFinalResultCash = totalPrice;
                var doublePrice = totalPrice;
                var productName = line.SaleEntity.Name;
                // Per-unit cost from the converted total, e.g. a total of 300 for 3 units gives
                // 100. A Count of 0 divides a double by zero and yields infinity or NaN rather
                // than throwing.
                var productTotalCost = converter.CalculateTotalCost(totalPrice / line.SaleEntity.Count);
                // Price is what the guest actually paid.
                var finalResultCash = converter.CalculateTotalCost(Convert.ToDouble(line.SaleEntity.Price)); // то что заплатил гость
                var finalResultCashBack = converter.CalculateTotalCost(0);
                // Price1 is what should have been charged by the price list, so FinalResult and
                // FinalResultCash can differ on discounted lines.
                var finalResult = converter.CalculateTotalCost(Convert.ToDouble(line.SaleEntity.Price1)); // то, что ты должен был взять с него
                var subtotalBonus = converter.CalculateTotalCost(0.0);
                var totalResult = converter.CalculateTotalCost(Convert.ToDouble(line.SaleEntity.Price));
                var unitPrice = converter.CalculateTotalCost(Convert.ToDouble(line.SaleEntity.Price1)); // цена товара через прайс
                var totalUnitPrice = converter.CalculateTotalCost(totalPrice);
                var cost = converter.CalculateTotalCost(Convert.ToDouble(line.SaleEntity.Price));

                // Lines whose category has a bar tax are tagged with the tax name; others are
                // added with no Name.
                if (line.Product.ProductCategory.BarTax != null)
                {
                    dto.Lines = AddLineToReport(dto.Lines, line.Product.ProductCategory.BarTax.Name, new ProductsReportLineDTO
                    {
                        AmountBonus = amountBonuses,
                        Amount = Convert.ToInt32(amount),
                        AmountCash = ToPrice(amountcash ? 0 : 1, (int)line.SaleEntity.Count),
                        AmountCashBack = Convert.ToInt32(amountCashBack),
                        AmountCashPayed = ToPrice(0, 0),
                        AmountCashPayedBack = ToPrice(0, 0),
                        Category = category,
                        CreatedOn = createdOn,
                        DoubleFinalResultCash = doubleFinalResultCash,
                        DoublePrice = doublePrice,
                        ProductName = productName,
                        ProductTotalCost = productTotalCost,
                        DoubleTotalResult = doubleFinalResultCash,
                        FinalResultCash = finalResultCash,
                        FinalResultCashBack = finalResultCashBack,
                        FinalResult = finalResult,
                        SubtotalBonus = subtotalBonus,
                        TotalResult = totalResult,
                        UnitPrice = unitPrice,
                        TotalUnitPrice = totalUnitPrice,
                        Cost = cost,
                        TotalCash = (int)line.SaleEntity.Count,
                        SubtotalCash = (int)line.SaleEntity.Count,
                    });

                }
                else
                {
                    dto.Lines.Add(new ProductsReportLineDTO
                    {
                        AmountBonus = amountBonuses,
                        Amount = Convert.ToInt32(amount),
                        AmountCash = ToPrice(amountcash ? 0 : 1, (int)line.SaleEntity.Count),
                        AmountCashBack = Convert.ToInt32(amountCashBack),
                        AmountCashPayed = ToPrice(0, 0),
                        AmountCashPayedBack = ToPrice(0, 0),
                        Category = category,
                        CreatedOn = createdOn,
                        DoubleFinalResultCash = doubleFinalResultCash,
                        DoublePrice = doublePrice,
                        ProductName = productName,
                        ProductTotalCost = productTotalCost,
                        DoubleTotalResult = doubleFinalResultCash,
                        FinalResultCash = finalResultCash,
                        FinalResultCashBack = finalResultCashBack,
                        FinalResult = finalResult,
                        SubtotalBonus = subtotalBonus,
                        TotalResult = totalResult,
                        UnitPrice = unitPrice,
                        TotalUnitPrice = totalUnitPrice,
                        Cost = cost,
                        TotalCash = (int)line.SaleEntity.Count,
                        SubtotalCash = (int)line.SaleEntity.Count,
                    });
                }
            }

            // Lines with no category share a single null-keyed group, so their totals are merged
            // under an empty category name.
            foreach (var cat in dto.Lines.GroupBy(a => a.Category?.Name))
            {
                // Within a category, totals are per product name; two products with the same name
                // are summed together.
                foreach (var product in cat.GroupBy(a => a.ProductName))
                {
                    dto.TotalLines.Add(new ProductsReportTotalLineDTO
                    {
                        CategoryName = cat.First().Category?.Name,
                        ProductName = product.First().ProductName,
                        SumCashPayed = (product as IEnumerable<ProductsReportLineDTO>).Sum(a => a.TotalCashPayed),
                        SumResultCash = (product as IEnumerable<ProductsReportLineDTO>).Sum(a => a.TotalResult),
                        SumResultBonus = 0,
                        SumClosestResultCash = 0,
                        SumClosestResultBonus = 0,
                        SumDiscount = TotalSum(product.Select(s => s.Discount), clubInfo.DefaultCurrency, context.ExchangeTables.ToArray()),
                        TotalCashPayed = (product as IEnumerable<ProductsReportLineDTO>).Sum(a => a.TotalCashPayed),
                        DisplayTotalRub = clubInfo.DefaultCurrency.ShortName == "RUB" ? true : false,
                        DisplayTotalUsd = clubInfo.DefaultCurrency.ShortName == "USD" ? true : false
                    });
                }

                dto.TotalCategoryLines.Add(new ProductsReportTotalCategoryLineDTO
                {
                    CategoryName = cat.Key,
                    SumResultCash = TotalSum(cat.Select(c => c.FinalResultCash), clubInfo.DefaultCurrency, context.ExchangeTables.ToArray()),
                    SumResultCashBack = TotalSum(cat.Select(c => c.FinalResultCashBack), clubInfo.DefaultCurrency, context.ExchangeTables.ToArray()),
                    SumResultBonus = 0,
                    SumClosestResultCash = 0,
                    SumClosestResultBonus = 0,
                    SumDiscount = TotalSum(cat.Select(s => s.Discount), clubInfo.DefaultCurrency, context.ExchangeTables.ToArray()),
                    SumCashPayed = (cat as IEnumerable<ProductsReportLineDTO>).Sum(a => a.SubtotalCashPayed)
                });
            }

            return dto;
        }
        /// <summary>
        /// Sets the tax group name on the line and appends it; the same list is returned so the
        /// caller can assign it back.
        /// </summary>
        static List<ProductsReportLineDTO> AddLineToReport(List<ProductsReportLineDTO> data, string name, ProductsReportLineDTO productsReportLineDTO)
        {
            productsReportLineDTO.Name = name;
            data.Add(productsReportLineDTO);
            return data;
        }

        /// <summary>
        /// Returns one page of reservations with hosts and users loaded, narrowed by each filter
        /// that is set.
        /// </summary>
        public async Task<PagedList<Gizmo.Web.Api.Models.ReservationModel>> GetReservationsAsync(Gizmo.Web.Api.Models.ReservationsFilter filter)
        {
            using var context = GetDbNonProxyContext();
            var query = context.Reservations.Include(a => a.Hosts).Include(a => a.Users).AsQueryable();
            // Both date bounds are inclusive and apply to the creation time, not the reserved
            // time.
            if (filter.DateFrom != null)
                query = query.Where(a => a.CreatedTime >= filter.DateFrom.Value);
            if (filter.DateTo != null)
                query = query.Where(a => a.CreatedTime <= filter.DateTo.Value);

            // Status is compared as an int so the two enum types can be matched inside the query.
            if (filter.Status != null)
                query = query.Where(a => (int) a.Status == (int)filter.Status.Value);

            if (filter.UserId != null)
                query = query.Where(a => a.UserId == filter.UserId.Value);

            // Phone and e-mail match by substring; null or empty values skip the filter.
            if (!string.IsNullOrEmpty(filter.ContactPhone))
                query = query.Where(a => a.ContactPhone.Contains(filter.ContactPhone));

            if (!string.IsNullOrEmpty(filter.ContactEmail))
                query = query.Where(a => a.ContactEmail.Contains(filter.ContactEmail));

            // Paging runs on the filtered query, so the cursors refer to the filtered set.
            var resultQuery = await Pagination.PaginateAsync<Reservation, Gizmo.Web.Api.Models.ReservationModel>(query, filter);
            List<Gizmo.Web.Api.Models.ReservationModel> reservations = new List<Gizmo.Web.Api.Models.ReservationModel>();
            foreach (var row in resultQuery.Data)
            {
                reservations.Add(ReservationEntityToDTO(row));
            }

            return new PagedList<Gizmo.Web.Api.Models.ReservationModel>(reservations)
            {
                PrevCursor = resultQuery.PrevCursor,
                NextCursor = resultQuery.NextCursor
            };
        }
    }
}
