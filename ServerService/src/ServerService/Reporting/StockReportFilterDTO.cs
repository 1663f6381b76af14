using System;

namespace ServerService.Reporting
{
    public class StockReportFilterDTO
    {
        /// <summary>
        /// Both ends are nullable, so either may be absent.
        /// </summary>
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
    }
}
