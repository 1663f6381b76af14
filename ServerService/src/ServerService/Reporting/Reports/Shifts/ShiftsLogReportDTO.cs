using System;
using System.Collections.Generic;

namespace ServerService.Reporting.Reports.Shifts
{
    public class ShiftsLogReportDTO
    {
        public string Currency { get; set; }
        public DateTime GeneratedAt { get; set; }
        public string LogData { get; set; }
        /// <summary>
        /// GeneralStats and Shifts are null until assigned.
        /// </summary>
        public ShitsGeneralStats GeneralStats { get; set; }
        public string TimeRange { get; set; }
        public string ShiftsLog { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        /// <summary>
        /// Defaults to Shifts, value 0, when unset.
        /// </summary>
        public ShiftsLogReportTypes ShiftsLogReportType { get; set; }
        public int OperatorId { get; set; }
        public string OperatorName { get; set; }
        public int RegisterId { get; set; }
        public string RegisterName { get; set; }
        public List<ShiftDTO> Shifts { get; set; }
        /// <summary>
        /// These totals are stored, not computed from Shifts. TotalDuration is a formatted string.
        /// </summary>
        public decimal TotalExpectedExcludingStartCashActive { get; set; }
        public string TotalDuration { get; set; }
        public decimal TotalExpectedExcludingStartCash { get; set; }
        public decimal TotalDifference { get; set; }
    }
}
