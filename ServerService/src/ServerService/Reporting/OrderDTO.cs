using System;

namespace ServerService.Reporting
{
    public class OrderDTO
    {
        public int Id { get; set; }
        public DateTime? CreatedTime { get; set; }
        public int UserId { get; set; }
        public int CreatedById { get; set; }
        /// <summary>
        /// HostId and CreatedTime are nullable, so an order may have no host or no time.
        /// </summary>
        public int? HostId { get; set; }
        public string HostName { get; set; }
        public SharedLib.OrderStatus Status { get; set; }
        public SharedLib.OrderSource Source { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Tax { get; set; }
        public decimal Total { get; set; }
        /// <summary>
        /// PointsTotal is an int, unlike the decimal money totals.
        /// </summary>
        public int PointsTotal { get; set; }
        public string UserNote { get; set; }
    }
}
