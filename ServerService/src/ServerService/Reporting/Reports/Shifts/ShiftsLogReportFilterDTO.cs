using System;

namespace ServerService.Reporting.Reports.Shifts
{
    public class ShiftsLogReportFilterDTO
    {
        /// <summary>
        /// UserId, ShiftId and PosId default to 0. Only OperatorId and RegisterId bind from route
        /// or query, and both are nullable.
        /// </summary>
        public int UserId { get; set; }
        public int ShiftId { get; set; }
        public int PosId { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public ShiftsLogReportTypes ShiftsLogReportType { get; set; }
        [FromRouteOrQuery] public int? OperatorId { get; set; }
        [FromRouteOrQuery] public int? RegisterId { get; set; }
    }
}
