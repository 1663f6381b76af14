using System.Collections.Generic;
using ServerService.Reporting.Reports.Financial;

namespace ServerService.Reporting
{
    /// <summary>
    /// Rows of the transfer report. Values starts null.
    /// </summary>
    public class PaymentsTransferReportDTO
    {
        public List<PaymentsTransferReportRow> Values { get; set; }
    }
}
