using System;

namespace ServerService.Reporting.Reports
{
    public class DepositTransactionDTO
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public decimal Amount { get; set; }
        public string User { get; set; }
        public string Station { get; set; }
        /// <summary>
        /// ProcessDate and ProcessTime are both full DateTime values set independently;
        /// TransactionType is text.
        /// </summary>
        public DateTime ProcessDate { get; set; }
        public DateTime ProcessTime { get; set; }
        public string TransactionType { get; set; }
    }
}
