using System;
using System.Collections.Generic;

namespace ServerService.Reporting.Reports.Shifts
{
    public class ShiftDTO
    {
        public int ShiftId { get; set; }
        public bool IsActive { get; set; }
        public int RegisterId { get; set; }
        public string RegisterName { get; set; }
        public string OperatorName { get; set; }
        public string EndedByName { get; set; }
        public DateTime StartTime { get; set; }
        /// <summary>
        /// EndTime is nullable while StartTime is not; IsActive is a separate flag, not derived
        /// from EndTime.
        /// </summary>
        public DateTime? EndTime { get; set; }
        public long DurationMinutes { get; set; }
        /// <summary>
        /// Details is null until assigned.
        /// </summary>
        public List<ShiftDetailDTO> Details { get; set; }
        public decimal StartCash { get; set; }
        public decimal Sales { get; set; }
        public decimal Deposits { get; set; }
        public decimal Withdrawals { get; set; }
        public decimal Refunds { get; set; }
        public decimal PayIns { get; set; }
        public decimal PayOuts { get; set; }
        /// <summary>
        /// Expected, Counted and Difference are stored values; nothing here computes Difference
        /// from the others.
        /// </summary>
        public decimal Expected { get; set; }
        public decimal Counted { get; set; }
        public decimal Difference { get; set; }
    }
}
