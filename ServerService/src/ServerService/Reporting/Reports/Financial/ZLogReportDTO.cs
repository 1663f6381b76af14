using System;
using System.Collections.Generic;

namespace ServerService.Reporting.Reports.Financial
{
    public class ZLogReportDTO
    {
        public List<object> RegisterTransactions { get; set; }
        public DateTime DateFrom { get; set; }
        /// <summary>
        /// DateTo is nullable, unlike DateFrom; Zs starts as an empty list.
        /// </summary>
        public DateTime? DateTo { get; set; }
        public List<ZDTO> Zs { get; set; } = new();
    }
}
