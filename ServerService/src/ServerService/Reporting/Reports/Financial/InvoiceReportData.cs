using System;
using System.Collections.Generic;

namespace ServerService.Reporting.Reports.Financial
{
    public class InvoiceReportData
    {
        /// <summary>
        /// AmountReceived, Amount and RefundedAmount are independent decimals; nothing here
        /// computes one from the others.
        /// </summary>
        public decimal AmountReceived { get; set; }
        public decimal Amount { get; set; }
        public decimal RefundedAmount { get; set; }
        /// <summary>
        /// The untyped lists are null until assigned; IsFiscal and IssuedByResolver default to
        /// false.
        /// </summary>
        public List<object> PaymentMediaTypes { get; set; }
        public List<object> RefundPaymentMediaTypes { get; set; }
        public List<object> Products { get; set; }
        public DateTime ReferenceDate { get; set; }
        public string CustomerUserResolver { get; set; }
        public int CashRegisterId { get; set; }
        public DateTime ProcessingEndDate { get; set; }
        public bool IsFiscal { get; set; }
        public bool IssuedByResolver { get; set; }
        public string IdSession { get; set; }
        public string Comment { get; set; }
        public string Fill { get; set; }
    }
}
