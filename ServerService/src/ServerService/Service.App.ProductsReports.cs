/*
 * Builds stock reports per product and a log of login and register sessions, and reads the
 * business settings that shape their date windows. Each report first widens the requested dates by
 * period type: to midnight, to the week start from GetFirstBusinessDayOfWeek, or to the 1st of the
 * month. It then adds the business day start time parsed from a string. GetProductsReportAsync
 * loads each product and its stock transactions in that window, and hands the transactions to
 * GetProductReportAsync, which splits them by reason. GetTransactionsLogReportAsync filters
 * subject values in its own window and sorts them into logins and registers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using ReportEngine.Converters;
using ServerService.Reporting;

namespace ServerService
{
    #region Products

    public partial class Service : IReportsService
    {

        #region Products Reports

        /// <summary>
        /// Returns one entry per product, or only the product matching filters.ProductId when that
        /// is set. Products without transactions in the window still appear, with zero counts and
        /// totals.
        /// </summary>
        public async Task<ProductsReportDTO> GetProductsReportAsync(ProductsReportFilterDTO filters)
        {

            ProductsReportDTO products = new ProductsReportDTO
            {
                Products = new List<ProductReportDTO>(),

            };

            // Hour and Day keep only the dates, Week moves DateFrom back to the business week
            // start, and Month moves it to the 1st. In each listed case DateTo is the date of
            // filters.DateTo at midnight.
            switch (filters.ChartPeriodType)
            {
                case ReportChartPeriodType.Hour:
                    products.DateFrom = new DateTime(filters.DateFrom.Year, filters.DateFrom.Month, filters.DateFrom.Day);
                    products.DateTo = new DateTime(filters.DateTo.Year, filters.DateTo.Month, filters.DateTo.Day);
                    break;

                case ReportChartPeriodType.Day:
                    products.DateFrom = new DateTime(filters.DateFrom.Year, filters.DateFrom.Month, filters.DateFrom.Day);
                    products.DateTo = new DateTime(filters.DateTo.Year, filters.DateTo.Month, filters.DateTo.Day);
                    break;

                case ReportChartPeriodType.Week:
                    products.DateFrom = GetFirstBusinessDayOfWeek(new DateTime(filters.DateFrom.Year, filters.DateFrom.Month, filters.DateFrom.Day),
                        filters.BusinessStartWeekDay);
                    products.DateTo = new DateTime(filters.DateTo.Year, filters.DateTo.Month, filters.DateTo.Day);
                    break;

                case ReportChartPeriodType.Month:
                    products.DateFrom = new DateTime(filters.DateFrom.Year, filters.DateFrom.Month, 1);
                    products.DateTo = new DateTime(filters.DateTo.Year, filters.DateTo.Month, filters.DateTo.Day); ;
                    break;
            }

            // TimeSpan.Parse throws on text it cannot read, so BusinessDayStart must be a valid
            // time span. Example: with 06:00:00 and Day, 3 March 14:00 to 5 March becomes 3 March
            // 06:00 to 5 March 06:00.
            TimeSpan tm = TimeSpan.Parse(filters.BusinessDayStart);
            products.DateFrom = (products.DateFrom).Add(tm);
            products.DateTo = (products.DateTo).Add(tm);


            // The context lives until the method ends, so it serves both the product query and
            // every per-product transaction query.
            using var dc = this.GetDbNonProxyContext();
            // A null ProductId matches every product. The list is materialised before the loop, so
            // the per-product queries below run one after another on the same context.
            var reportProducts = (from gprd in dc.Products
                                  where
                                  (filters.ProductId == null || gprd.Id == filters.ProductId)
                                  select new
                                  {
                                      Id = gprd.Id,
                                      ProductNumber = gprd.ProductNumber,
                                      Barcode = gprd.Barcode,
                                      Name = gprd.Name,
                                      MinQuantity = gprd.MinQuantity,
                                      MaxQuantity = gprd.MaxQuantity,
                                      Brand = gprd.Brand,
                                      QuantityAlertCount = gprd.QuantityAlertCount,
                                      SoldQuantity = gprd.SoldQuantity
                                  }).ToList();

            // With no matching products the loop is skipped and the report holds an empty Products
            // list.
            if (reportProducts.Any())
            {
                foreach (var gprd in reportProducts)
                {
                    // All six transaction lists start empty, so the counts and sums below work
                    // even when the product has no transactions in the window.
                    ProductReportDTO reportProduct = new ProductReportDTO
                    {
                        Id = gprd.Id,
                        Barcode = gprd.Barcode,
                        ProductNumber = gprd.ProductNumber,
                        Name = gprd.Name,
                        Brand = gprd.Brand,
                        MinQuantity = (decimal)gprd.MinQuantity,
                        MaxQuantity = (decimal)gprd.MaxQuantity,
                        QuantityAlertCount = gprd.QuantityAlertCount,
                        SoldQuantity = gprd.SoldQuantity,
                        StockTransactions = new List<StockTransactionDTO>(),
                        StockSalesTransactions = new List<StockTransactionDTO>(),
                        StockRecordsCountTransactions = new List<StockTransactionDTO>(),
                        StockReceivingTransactions = new List<StockTransactionDTO>(),
                        StockWasteTransactions = new List<StockTransactionDTO>(),
                        StockCorrectionTransactions = new List<StockTransactionDTO>()
                    };

                    // Only the five stock reasons are loaded, and both window ends are inclusive,
                    // so a transaction stamped exactly at DateTo is counted.
                    var tmpStocks = await (from gpst in dc.ProductStockTransactions
                                           where
                                              (gpst.ProductId == reportProduct.Id && (gpst.ReasonId == PRODUCT_STOCK_RECORDS_COUNT ||
                                              gpst.ReasonId == PRODUCT_STOCK_RECEIVING || gpst.ReasonId == PRODUCT_STOCK_WASTE ||
                                              gpst.ReasonId == PRODUCT_STOCK_SALE || gpst.ReasonId == PRODUCT_STOCK_CORRECT) &&
                                              gpst.CreatedTime >= products.DateFrom && gpst.CreatedTime <= products.DateTo)
                                           select new StockTransactionDTO
                                           {
                                               // The stock before the change is OnHand minus
                                               // Amount; for example, OnHand 10 after an Amount of
                                               // -2 gives 12 before.
                                               OnHand = gpst.OnHand,
                                               Quantity = gpst.Amount,
                                               QuantityBeforeTransaction = gpst.OnHand - gpst.Amount,
                                               CreatedTime = gpst.CreatedTime,
                                               Type = gpst.ReasonId
                                           }).ToListAsync();


                    // Only products with transactions call GetProductReportAsync. It does no
                    // database work here and only splits the passed list, and of its result only
                    // the lists are copied back.
                    if (tmpStocks.Any())
                    {
                        ProductReportDTO tmpReportProduct = await GetProductReportAsync(new ProductReportFilterDTO
                        {
                            DateFrom = filters.DateFrom,
                            DateTo = filters.DateTo,
                            ChartPeriodType = filters.ChartPeriodType,
                            BusinessDayStart = filters.BusinessDayStart,
                            BusinessStartWeekDay = filters.BusinessStartWeekDay,
                            ProductId = reportProduct.Id,
                            StockTransactions = tmpStocks
                        });

                        // These assignments replace the empty lists set when the DTO was created.
                        reportProduct.StockTransactions = tmpReportProduct.StockTransactions;
                        reportProduct.StockSalesTransactions = tmpReportProduct.StockSalesTransactions;
                        reportProduct.StockRecordsCountTransactions = tmpReportProduct.StockRecordsCountTransactions;
                        reportProduct.StockReceivingTransactions = tmpReportProduct.StockReceivingTransactions;
                        reportProduct.StockWasteTransactions = tmpReportProduct.StockWasteTransactions;
                        reportProduct.StockCorrectionTransactions = tmpReportProduct.StockCorrectionTransactions;
                    }

                    // Counts and quantity totals are computed here from the lists, whether they
                    // came from GetProductReportAsync or are still empty.
                    reportProduct.StockSalesTotalCount = reportProduct.StockSalesTransactions.Count();
                    reportProduct.StockRecordsCountTotalCount = reportProduct.StockRecordsCountTransactions.Count();
                    reportProduct.StockReceivingTotalCount = reportProduct.StockReceivingTransactions.Count();
                    reportProduct.StockWasteTotalCount = reportProduct.StockWasteTransactions.Count();
                    reportProduct.StockCorrectionTotalCount = reportProduct.StockCorrectionTransactions.Count();
                    reportProduct.StockTotalCount = reportProduct.StockTransactions.Count();

                    reportProduct.StockRecordsCountTotalChange = reportProduct.StockRecordsCountTransactions.Sum(a => a.Quantity);
                    reportProduct.StockReceivingTotalChange = reportProduct.StockReceivingTransactions.Sum(a => a.Quantity);
                    reportProduct.StockWasteTotalChange = reportProduct.StockWasteTransactions.Sum(a => a.Quantity);
                    reportProduct.StockSalesTotalChange = reportProduct.StockSalesTransactions.Sum(a => a.Quantity);
                    reportProduct.StockCorrectionTotalChange = reportProduct.StockCorrectionTransactions.Sum(a => a.Quantity);
                    // Current stock is the OnHand of the last transaction in the list, or 0 when
                    // the list is empty.
                    reportProduct.StockCurrentCount = reportProduct.StockTransactions.LastOrDefault()?.OnHand ?? 0;

                    products.Products.Add(reportProduct);

                }
            }

            return products;

        }

        #endregion

        #region Product Report

        /// <summary>
        /// Splits filters.StockTransactions by reason into five lists and fills their counts and
        /// quantity totals without querying the database. When StockTransactions is null, only Id
        /// and the dates are set, and the per-reason lists and totals keep the DTO's defaults.
        /// </summary>
        public async Task<ProductReportDTO> GetProductReportAsync(ProductReportFilterDTO filters)
        {
            ProductReportDTO reportProduct = new ProductReportDTO()
            {
                Id = filters.ProductId,
                StockTransactions = filters.StockTransactions
            };

            // Dates are widened the same way as in GetProductsReportAsync; they are stored on the
            // result but are not used to filter the transactions.
            switch (filters.ChartPeriodType)
            {
                case ReportChartPeriodType.Hour:
                    reportProduct.DateFrom = new DateTime(filters.DateFrom.Year, filters.DateFrom.Month, filters.DateFrom.Day);
                    reportProduct.DateTo = new DateTime(filters.DateTo.Year, filters.DateTo.Month, filters.DateTo.Day);
                    break;

                case ReportChartPeriodType.Day:
                    reportProduct.DateFrom = new DateTime(filters.DateFrom.Year, filters.DateFrom.Month, filters.DateFrom.Day);
                    reportProduct.DateTo = new DateTime(filters.DateTo.Year, filters.DateTo.Month, filters.DateTo.Day);
                    break;

                case ReportChartPeriodType.Week:
                    reportProduct.DateFrom = GetFirstBusinessDayOfWeek(new DateTime(filters.DateFrom.Year, filters.DateFrom.Month, filters.DateFrom.Day),
                        filters.BusinessStartWeekDay);
                    reportProduct.DateTo = new DateTime(filters.DateTo.Year, filters.DateTo.Month, filters.DateTo.Day);
                    break;

                case ReportChartPeriodType.Month:

                    reportProduct.DateFrom = new DateTime(filters.DateFrom.Year, filters.DateFrom.Month, 1);
                    reportProduct.DateTo = new DateTime(filters.DateTo.Year, filters.DateTo.Month, filters.DateTo.Day); ;
                    break;
            }

            TimeSpan tm = TimeSpan.Parse(filters.BusinessDayStart);
            reportProduct.DateFrom = (reportProduct.DateFrom).Add(tm);
            reportProduct.DateTo = (reportProduct.DateTo).Add(tm);


            // A transaction whose Type matches none of the five reasons is counted in
            // StockTotalCount but appears in no per-reason list.
            if (reportProduct.StockTransactions != null)
            {
                // Each filter keeps the input order, so every per-reason list follows the order of
                // StockTransactions.
                reportProduct.StockSalesTransactions = reportProduct.StockTransactions.Where(t => t.Type == PRODUCT_STOCK_SALE).ToList();
                reportProduct.StockRecordsCountTransactions = reportProduct.StockTransactions.Where(t => t.Type == PRODUCT_STOCK_RECORDS_COUNT).ToList();
                reportProduct.StockReceivingTransactions = reportProduct.StockTransactions.Where(t => t.Type == PRODUCT_STOCK_RECEIVING).ToList();
                reportProduct.StockWasteTransactions = reportProduct.StockTransactions.Where(t => t.Type == PRODUCT_STOCK_WASTE).ToList();
                reportProduct.StockCorrectionTransactions = reportProduct.StockTransactions.Where(t => t.Type == PRODUCT_STOCK_CORRECT).ToList();

                reportProduct.StockSalesTotalCount = reportProduct.StockSalesTransactions.Count();
                reportProduct.StockRecordsCountTotalCount = reportProduct.StockRecordsCountTransactions.Count();
                reportProduct.StockReceivingTotalCount = reportProduct.StockReceivingTransactions.Count();
                reportProduct.StockWasteTotalCount = reportProduct.StockWasteTransactions.Count();
                reportProduct.StockCorrectionTotalCount = reportProduct.StockCorrectionTransactions.Count();
                reportProduct.StockTotalCount = reportProduct.StockTransactions.Count();

                reportProduct.StockRecordsCountTotalChange = reportProduct.StockRecordsCountTransactions.Sum(a => a.Quantity);
                reportProduct.StockReceivingTotalChange = reportProduct.StockReceivingTransactions.Sum(a => a.Quantity);
                reportProduct.StockWasteTotalChange = reportProduct.StockWasteTransactions.Sum(a => a.Quantity);
                reportProduct.StockSalesTotalChange = reportProduct.StockSalesTransactions.Sum(a => a.Quantity);
                reportProduct.StockCorrectionTotalChange = reportProduct.StockCorrectionTransactions.Sum(a => a.Quantity);

                // With an empty list the current stock falls back to filters.LastQuantity, while
                // GetProductsReportAsync uses 0 for a product without transactions.
                if (reportProduct.StockTransactions.Any())
                {
                    reportProduct.StockCurrentCount = reportProduct.StockTransactions.Last().OnHand;
                }
                else
                {
                    reportProduct.StockCurrentCount = filters.LastQuantity;
                }
            }
            return reportProduct;
        }

        #endregion

        #region filters
        /// <summary>
        /// Returns operators as id/name pairs sorted by username, with the username as the name.
        /// </summary>
        public async Task<List<ListItemDTO>> GetOperatorsAsync()
        {
            List<ListItemDTO> list = null;
            using (var dc = GetDbNonProxyContext())
            {
                var res = await dc.UsersOperator
                    .OrderBy(a => a.Username)
                    .Select(a => new ListItemDTO
                    {
                        Id = a.Id,
                        Name = a.Username
                    }).ToListAsync();

                list = res;
            }

            return list;
        }
        #endregion

        #region Transactions Reports

        /// <summary>
        /// Lists login and register sessions created within the widened window, each routed to
        /// Logins or Registers by SubjectType, in Id order.
        /// </summary>
        public async Task<TransactionsLogReportDTO> GetTransactionsLogReportAsync(TransactionsLogReportFilterDTO filters)
        {

            TransactionsLogReportDTO report = new TransactionsLogReportDTO
            {
                Logins = new List<SubjectLogDTO>(),
                Registers = new List<SubjectLogDTO>(),

            };

            switch (filters.ChartPeriodType)
            {
                case ReportChartPeriodType.Hour:
                    report.DateFrom = new DateTime(filters.DateFrom.Year, filters.DateFrom.Month, filters.DateFrom.Day);
                    report.DateTo = new DateTime(filters.DateTo.Year, filters.DateTo.Month, filters.DateTo.Day);
                    break;

                case ReportChartPeriodType.Day:
                    report.DateFrom = new DateTime(filters.DateFrom.Year, filters.DateFrom.Month, filters.DateFrom.Day);
                    report.DateTo = new DateTime(filters.DateTo.Year, filters.DateTo.Month, filters.DateTo.Day);
                    break;

                case ReportChartPeriodType.Week:
                    report.DateFrom = GetFirstBusinessDayOfWeek(new DateTime(filters.DateFrom.Year, filters.DateFrom.Month, filters.DateFrom.Day),
                        filters.BusinessStartWeekDay);
                    report.DateTo = new DateTime(filters.DateTo.Year, filters.DateTo.Month, filters.DateTo.Day);
                    break;

                case ReportChartPeriodType.Month:

                    report.DateFrom = new DateTime(filters.DateFrom.Year, filters.DateFrom.Month, 1);
                    report.DateTo = new DateTime(filters.DateTo.Year, filters.DateTo.Month, filters.DateTo.Day); ;
                    break;
            }

            // This is the same offset rule as the product reports: 06:00:00 moves both ends of the
            // window six hours past midnight.
            TimeSpan tm = TimeSpan.Parse(filters.BusinessDayStart);
            report.DateFrom = (report.DateFrom).Add(tm);
            report.DateTo = (report.DateTo).Add(tm);


            using var dc = this.GetDbNonProxyContext();
            // Both window ends are inclusive. OpenedByName is read through the OpenedUserOperator
            // navigation inside the projection, so it is resolved within the query itself.
            var reportTransactions = (from t in dc.SubjectsValues
                                      where
                                      t.CreatedTime >= report.DateFrom && t.CreatedTime <= report.DateTo &&
                                      (t.SubjectType == GLOBAL_SUBJECT_LOGIN || t.SubjectType == GLOBAL_SUBJECT_REGISTER)
                                      orderby t.Id
                                      select new
                                      {
                                          Id = t.Id,
                                          OpenTime = t.OpenTime,
                                          CloseTime = t.CloseTime,
                                          SubjectType = t.SubjectType,
                                          OpenBalance = t.OpenBalance,
                                          CloseBalance = t.CloseBalance,
                                          Description = t.Description,
                                          OpenedBy = t.OpenedBy,
                                          UserOperatorId = t.UserOperatorId,
                                          OpenedByName = t.OpenedUserOperator.Username
                                      }).ToList();
            if (reportTransactions.Any())
            {
                foreach (var reportTransaction in reportTransactions)
                {
                    SubjectLogDTO tmpTransaction = new SubjectLogDTO
                    {
                        Id = reportTransaction.Id,
                        OpenedBy = reportTransaction.OpenedByName,
                        OpenTime = reportTransaction.OpenTime,
                        CloseTime = reportTransaction.CloseTime,
                        SubjectType = reportTransaction.SubjectType,
                        OpenBalance = reportTransaction.OpenBalance,
                        CloseBalance = reportTransaction.CloseBalance,
                        Description = reportTransaction.Description


                    };
                    // The query returns only these two subject types, so every row lands in
                    // exactly one of the two lists.
                    switch (reportTransaction.SubjectType)
                    {
                        case GLOBAL_SUBJECT_LOGIN:
                            report.Logins.Add(tmpTransaction);
                            break;

                        case GLOBAL_SUBJECT_REGISTER:
                            report.Registers.Add(tmpTransaction);
                            break;

                    }
                }
            }

            return report;

        }

        #endregion

        #region Business settings

        /// <summary>
        /// Reads the week start setting and falls back to Monday when the row is missing or its
        /// value is empty. Converting the stored text is left to DateConverters.DayToWeekDay.
        /// </summary>
        public DayOfWeek GetBusinessStartWeekDay()
        {
            DayOfWeek startDay = DayOfWeek.Monday;
            using (var dc = GetDbNonProxyContext())
            {
                var setting = dc.Settings
                    .Where(a => a.Name == "BUSINESS_START_WEEK_DAY")
                    .FirstOrDefault();

                if (setting != null && !string.IsNullOrEmpty(setting.Value))
                {
                    startDay = DateConverters.DayToWeekDay(setting.Value);
                }
            }

            return startDay;
        }

        /// <summary>
        /// Returns the stored business day start text unchanged, or 00:00:00 when it is missing or
        /// empty. The reports here pass it to TimeSpan.Parse, so a stored value must parse as a
        /// time span.
        /// </summary>
        public string GetBusinessDayStart()
        {
            string dayStart = "00:00:00";
            using (var dc = GetDbNonProxyContext())
            {
                var setting = dc.Settings
                    .Where(a => a.Name == "BUSINESS_DAY_START")
                    .FirstOrDefault();

                if (setting != null && !string.IsNullOrEmpty(setting.Value))
                {
                    dayStart = setting.Value;
                }
            }

            return dayStart;
        }

        /// <summary>
        /// Strips the time and, for dates that are not Mondays, steps back one day at a time until
        /// the weekday equals startDay. Example: a Thursday with startDay Monday moves back 3 days.
        /// </summary>
        public DateTime GetFirstBusinessDayOfWeek(DateTime date, DayOfWeek startDay)
        {
            DateTime firstDay = new DateTime(date.Year, date.Month, date.Day);
            if (firstDay.DayOfWeek != DayOfWeek.Monday)
            {
                while (firstDay.DayOfWeek != startDay)
                {
                    firstDay = firstDay.AddDays(-1);
                }
            }

            return firstDay;
        }

        #endregion
    }

    #endregion
}
