using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Gizmo.Server.Services.Reports;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Financial;
using ServerService.Reporting.Reports.Shifts;
using ServerService.Reporting.Reports.Users;

namespace ServerService
{
    /// <summary>
    /// The report calls of the report pages and the report API under the names they use, handed on
    /// to the methods that build each report.
    /// </summary>
    public partial class Service
    {
        public async Task<FinancialReportDTO> GetFinancialReportAsync(FinancialReportFilterDTO filters)
        {
            // The flag selects which report the shared builder makes. The cast fails at run time
            // if the builder returns another type.
            return (FinancialReportDTO)await GetFinancialReportDataAsync(filters, false);
        }

        public async Task<ZReportDTO> GetZReportAsync(ZReportFilterDTO filters)
        {
            // This is the same builder with the flag set to true, cast to the Z report.
            return (ZReportDTO)await GetFinancialReportDataAsync(filters, true);
        }

        public Task<HostUsageReportDTO> GetHostUsageReportAsync(HostUsageReportFilterDTO filters)
        {
            return GetHostUsageReportDataAsync(filters);
        }

        public Task<InvoiceReportDTO> GetInvoiceReportAsync(InvoiceReportFilterDTO filters)
        {
            return GetInvoiceReportDataAsync(filters);
        }

        public async Task<InvoicesLogReportDTO> GetInvoicesLogReportAsync(InvoicesLogReportFilterDTO filters)
        {
            // Invoices created in [DateFrom, DateTo), optionally of one operator and/or register.
            using var cx = GetDbNonProxyContext();
            // User, operator and register names come from navigations read within the same query.
            return new InvoicesLogReportDTO
            {
                DateFrom = filters.DateFrom,
                DateTo = filters.DateTo,
                Invoices = await cx.Invoices
                    .Where(a => a.CreatedTime >= filters.DateFrom && a.CreatedTime < filters.DateTo &&
                        (!filters.OperatorId.HasValue || a.CreatedById == filters.OperatorId) &&
                        (!filters.RegisterId.HasValue || a.RegisterId == filters.RegisterId))
                    .OrderBy(a => a.CreatedTime)
                    .Select(a => new InvoiceDTO
                    {
                        InvoiceId = a.Id,
                        CreatedTime = a.CreatedTime,
                        UserId = a.UserId,
                        UserName = a.User.Username,
                        OperatorId = a.CreatedById,
                        OperatorName = a.CreatedBy.Username,
                        RegisterId = a.RegisterId,
                        RegisterName = a.Register.Name,
                        Tax = a.TaxTotal,
                        Value = a.Total,
                        Outstanding = a.Outstanding,
                        IsVoided = a.IsVoided
                    }).ToListAsync()
            };
        }

        public Task<List<AccountTransactionDTO>> GetAccountTransactionsWithinPeriodAsync(DateTime dateFrom, DateTime dateTo, int? operatorId = null, int? registerId = null)
        {
            return GetAccountTransactions(dateFrom, dateTo, operatorId, registerId);
        }

        public Task<UserReportDTO> GetUserReportAsync(UserReportFilterDTO filters)
        {
            return GetUserReport(filters);
        }

        public Task<OrdersLogReportDTO> GetOrdersLogReportAsync(OrdersReportFilterDTO filters)
        {
            return _GetOrdersLogReport(filters);
        }

        public Task<ExportDTO> GetUserExportAsync(ExportFilterDTO filters, List<ExportFilterValueDTO> filterValues)
        {
            // A null filterValues becomes an empty list, so the export never receives a null
            // filter list. The call goes through the IReportsService interface.
            return ((IReportsService)this).GetUserExportData(new UserExportFilterDTO
            {
                SelectedFields = filters.SelectedFields,
                Filters = filterValues ?? new List<ExportFilterValueDTO>(),
            });
        }

        /// <summary>
        /// Asset check-outs created in the period, optionally of one asset type, one asset or by
        /// one operator, oldest first.
        /// </summary>
        public async Task<AssetsLogReportDTO> GetAssetsLogReportAsync(AssetsLogReportFilterDTO filters)
        {
            using var db = GetDbNonProxyContext();
            // DateTo is inclusive here, unlike the invoices log. A null filter value drops its
            // condition, and every condition runs in the database.
            var rows = await db.AssetTransactions
                .Where(a => a.CreatedTime >= filters.DateFrom && a.CreatedTime <= filters.DateTo)
                .Where(a => filters.AssetTypeId == null || a.AssetTypeId == filters.AssetTypeId)
                .Where(a => filters.AssetId == null || a.AssetId == filters.AssetId)
                .Where(a => filters.OperatorId == null || a.CreatedById == filters.OperatorId)
                .OrderBy(a => a.CreatedTime)
                .Select(a => new AssetsLogReportRowDTO
                {
                    Id = a.Id,
                    CreatedTime = a.CreatedTime,
                    AssetId = a.AssetId,
                    AssetTypeName = a.AssetTypeName,
                    UserId = a.UserId,
                    CheckInTime = a.CheckInTime,
                    IsActive = a.IsActive,
                }).ToListAsync();
            return new AssetsLogReportDTO { DateFrom = filters.DateFrom, DateTo = filters.DateTo, Rows = rows };
        }

        /// <summary>
        /// Stock transactions made in the period that are not voided, optionally of one product or
        /// by one operator, oldest first.
        /// </summary>
        public async Task<ProductsLogReportDTO> GetProductsLogReportAsync(ProductsLogReportFilterDTO filters)
        {
            using var db = GetDbNonProxyContext();
            var rows = await db.StockTransactions
                .Where(a => !a.IsVoided && a.CreatedTime >= filters.DateFrom && a.CreatedTime <= filters.DateTo)
                .Where(a => filters.ProductId == null || a.ProductId == filters.ProductId)
                .Where(a => filters.OperatorId == null || a.CreatedById == filters.OperatorId)
                .OrderBy(a => a.CreatedTime)
                .Select(a => new ProductsLogReportRowDTO
                {
                    Id = a.Id,
                    CreatedTime = a.CreatedTime,
                    ProductId = a.ProductId,
                    ProductName = db.Products.Where(p => p.Id == a.ProductId).Select(p => p.Name).FirstOrDefault(),
                    Type = a.Type,
                    Amount = a.Amount,
                    OnHand = a.OnHand,
                    OperatorId = a.CreatedById,
                }).ToListAsync();
            return new ProductsLogReportDTO { DateFrom = filters.DateFrom, DateTo = filters.DateTo, Rows = rows };
        }

        /// <summary>
        /// Orders created in the period, optionally by one operator or for one user, counted and
        /// totalled per status and source.
        /// </summary>
        public async Task<OrdersStatisticsReportDTO> GetOrdersStatisticsReportAsync(OrdersReportFilterDTO filters)
        {
            using var db = GetDbNonProxyContext();
            // Grouped and summed in the database. A status and source pair with no orders in the
            // period has no row.
            var rows = await db.Orders
                .Where(a => a.CreatedTime >= filters.DateFrom && a.CreatedTime <= filters.DateTo)
                .Where(a => filters.OperatorId == null || a.CreatedById == filters.OperatorId)
                .Where(a => filters.UserId == null || a.UserId == filters.UserId)
                .GroupBy(a => new { a.Status, a.Source })
                .Select(g => new OrdersStatisticsRowDTO
                {
                    Status = g.Key.Status,
                    Source = g.Key.Source,
                    Count = g.Count(),
                    Total = g.Sum(a => a.Total),
                }).ToListAsync();
            // Sorted in memory after the query returns, by status and then by source.
            return new OrdersStatisticsReportDTO { DateFrom = filters.DateFrom, DateTo = filters.DateTo, Rows = rows.OrderBy(a => a.Status).ThenBy(a => a.Source).ToList() };
        }

        /// <summary>
        /// One shift of the shifts log: its totals from the payment, refund, deposit and
        /// withdrawal summaries, its counts, and one detail line per payment method that occurs in
        /// any of them. Expected is left to the caller.
        /// </summary>
        private ShiftDTO GetShiftDto(Gizmo.DAL.Contexts.DefaultDbContext db, int shiftId, bool isActive, decimal startCash, int registerId, string register,
            string @operator, string endedBy, DateTime startTime, DateTime? endTime, List<PaymentSummary> payments, List<PaymentSummary> refunds,
            List<PaymentSummary> deposits, IEnumerable<ShiftCountSummary> counts, List<PaymentSummary> withdrawals, decimal payIns, decimal payOuts)
        {
            // Materialised once because the counts are read several times below. Null counts are
            // treated as no counts.
            var countList = counts?.ToList() ?? new List<ShiftCountSummary>();
            // A null list sums to 0, and a null methodId sums every method, so the same helper
            // serves both the shift totals and the per-method lines.
            decimal Sum(List<PaymentSummary> items, int? methodId = null) => items?.Where(a => methodId == null || a.PaymentMethodId == methodId).Sum(a => a.Amount) ?? 0;
            var methods = new[] { payments, refunds, deposits, withdrawals }
                .Where(a => a != null).SelectMany(a => a.Select(p => (p.PaymentMethodId, p.PaymentMethodName)))
                .Concat(countList.Select(c => (c.PaymentMethodId, c.PaymentMethodName)))
                .GroupBy(a => a.PaymentMethodId).Select(g => g.First()).OrderBy(a => a.PaymentMethodId).ToList();

            return new ShiftDTO
            {
                ShiftId = shiftId,
                IsActive = isActive,
                StartCash = startCash,
                RegisterId = registerId,
                RegisterName = register,
                OperatorName = @operator,
                EndedByName = endedBy,
                StartTime = startTime,
                EndTime = endTime,
                DurationMinutes = endTime.HasValue ? (long)(endTime.Value - startTime).TotalMinutes : 0,
                Sales = Sum(payments),
                Refunds = Sum(refunds),
                Deposits = Sum(deposits),
                Withdrawals = Sum(withdrawals),
                PayIns = payIns,
                PayOuts = payOuts,
                Counted = countList.Sum(c => c.Actual),
                Difference = countList.Sum(c => c.Difference),
                Details = methods.Select(m => new ShiftDetailDTO
                {
                    PaymentMethodId = m.PaymentMethodId,
                    PaymentMethodName = m.PaymentMethodName,
                    StartCash = countList.Where(c => c.PaymentMethodId == m.PaymentMethodId).Sum(c => c.StartCash),
                    Sales = Sum(payments, m.PaymentMethodId),
                    Refunds = Sum(refunds, m.PaymentMethodId),
                    Deposits = Sum(deposits, m.PaymentMethodId),
                    Withdrawals = Sum(withdrawals, m.PaymentMethodId),
                    Counted = countList.Where(c => c.PaymentMethodId == m.PaymentMethodId).Sum(c => c.Actual),
                    Difference = countList.Where(c => c.PaymentMethodId == m.PaymentMethodId).Sum(c => c.Difference),
                }).ToList(),
            };
        }

        /// <summary>
        /// The host groups, by name, for the report forms.
        /// </summary>
        public async Task<List<ListItemDTO>> GetHostGroupsAsync()
        {
            using var db = GetDbNonProxyContext();
            return await db.HostGroups.OrderBy(a => a.Name).Select(a => new ListItemDTO { Id = a.Id, Name = a.Name }).ToListAsync();
        }
    }
}
