using System;
using System.Collections.Generic;

namespace ServerService.Reporting
{
    /// <summary>
    /// Content shared by the financial reports.
    /// </summary>
    public class FinancialReportBaseDTO
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public string CompanyName { get; set; }
        public int OperatorId { get; set; }
        public string OperatorName { get; set; }
        public int RegisterId { get; set; }
        public string RegisterName { get; set; }
        /// <summary>
        /// PaymentMethods, GroupInvoices, GroupVoidInvoices and VoidInvoicesNoRefundOrUnpaid start
        /// null.
        /// </summary>
        public List<ListItemDTO> PaymentMethods { get; set; }
        /// <summary>
        /// The transaction and summary lists start empty, so they can be appended to without a null
        /// check.
        /// </summary>
        public List<AccountTransactionDTO> Deposits { get; set; } = new();
        public List<AccountTransactionDTO> Withdrawals { get; set; } = new();
        public List<AccountTransactionDTO> DepositVoids { get; set; } = new();
        public List<RegisterTransactionDTO> RegisterTransactions { get; set; } = new();
        public List<FinancialSummaryRecordDTO> DepositsSummary { get; set; } = new();
        public List<FinancialSummaryRecordDTO> SalesSummary { get; set; } = new();
        public List<FinancialSummaryRecordDTO> PastSalesPaymentsSummary { get; set; } = new();
        public List<FinancialSummaryRecordDTO> VoidInvoicesPaidCash { get; set; } = new();
        public List<FinancialReportUserGroupInvoicesDTO> GroupInvoices { get; set; }
        public List<FinancialReportUserGroupInvoicesDTO> GroupVoidInvoices { get; set; }
        public FinancialSummaryRecordDTO VoidInvoicesNoRefundOrUnpaid { get; set; }
    }
}
