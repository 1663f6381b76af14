using System.Collections.Generic;

namespace ServerService.Reporting.Reports.Financial
{
    public class InvoicesReport
    {
        /// <summary>
        /// InvoiceCount is set independently of InvoiceTotal; nothing here derives it.
        /// </summary>
        public int InvoiceCount { get; set; }
        public List<object> PaymentMethods { get; set; }
        public decimal InvoiceTotal { get; set; }
    }
}
