using System.Collections.Generic;

namespace ServerService.Reporting.Reports.Financial
{
    public class InvoicesLogReportDTO
    {
        public string UserOperator { get; set; }
        public string Register { get; set; }
        public List<object> Invoices { get; set; }
    }
}
