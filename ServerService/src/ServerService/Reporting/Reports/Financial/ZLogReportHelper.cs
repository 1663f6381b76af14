using System.Collections.Generic;

namespace ServerService.Reporting.Reports.Financial
{
    public class ZLogReportHelper
    {
        /// <summary>
        /// GetRegisterTransactions is a settable property holding untyped items, not a method.
        /// </summary>
        public List<object> GetRegisterTransactions { get; set; }
    }
}
