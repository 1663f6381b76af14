using System;

namespace ServerService.Reporting
{
    public class UserSessionCostDTO
    {
        /// <summary>
        /// Id is nullable; BilledSpan is a double, unlike the decimal Quantity and Value.
        /// </summary>
        public int? Id { get; set; }
        public decimal Quantity { get; set; }
        public decimal Value { get; set; }
        public double BilledSpan { get; set; }
        public int HostId { get; set; }
        public int Slot { get; set; }
        public int UserId { get; set; }
        public int UserGroupId { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }
}
