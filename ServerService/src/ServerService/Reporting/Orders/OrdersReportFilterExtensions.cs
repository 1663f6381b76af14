using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using ServerService.Reporting.Reports.Financial;

namespace ServerService.Reporting.Orders
{
    /// <summary>
    /// The filter of the orders log report: its check and the orders it selects.
    /// </summary>
    public static class OrdersReportFilterExtensions
    {
        public static Task ValidateOrderReportFilter(this OrdersReportFilterDTO filters)
        {
            if (filters == null)
                throw new ArgumentNullException(nameof(filters));
            if (filters.DateFrom > filters.DateTo)
                throw new ArgumentException("DateFrom is later than DateTo.", nameof(filters));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Orders created within the period (both ends inclusive), of the operator and user when given.
        /// </summary>
        public static IQueryable<ProductOrder> GetOrders(this DefaultDbContext cx, OrdersReportFilterDTO filters)
        {
            return cx.Orders.AsQueryable()
                .Where(a => a.CreatedTime >= filters.DateFrom && a.CreatedTime <= filters.DateTo)
                .Where(a => filters.OperatorId == null || a.CreatedById == filters.OperatorId)
                .Where(a => filters.UserId == null || a.UserId == filters.UserId);
        }
    }
}
