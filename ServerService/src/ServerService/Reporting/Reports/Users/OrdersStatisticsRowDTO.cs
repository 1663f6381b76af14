using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Configuration;

namespace ServerService.Reporting.Reports.Users
{
    /// <summary>
    /// Count and Total belong to the Status and Source given on the same row.
    /// </summary>
    public class OrdersStatisticsRowDTO
    {
        public OrderStatus Status { get; set; }
        public OrderSource Source { get; set; }
        public int Count { get; set; }
        public decimal Total { get; set; }
    }
}
