using System;
using System.Collections.Generic;

namespace ServerService.Reporting
{
    /// <summary>
    /// XfFrom and XfTo are DateTime values. XfClass is an untyped list that starts null.
    /// </summary>
    public class OperatorTransactionDTO
    {
        public int ReceiptIndex { get; set; }
        public DateTime Date { get; set; }
        public int XfId { get; set; }
        public string XfReason { get; set; }
        public int LocationId { get; set; }
        public string Item { get; set; }
        public DateTime XfFrom { get; set; }
        public string OpName { get; set; }
        public DateTime XfTo { get; set; }
        public List<object> XfClass { get; set; }
        public decimal Amount { get; set; }
        public string UserNote { get; set; }
    }
}
