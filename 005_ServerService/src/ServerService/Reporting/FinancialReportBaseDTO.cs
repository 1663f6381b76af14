using System;
using System.Collections.Generic;

namespace ServerService.Reporting
{
    public class FinancialReportBaseDTO
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public string CompanyName { get; set; }
        public int OperatorId { get; set; }
        public string OperatorName { get; set; }
        public int RegisterId { get; set; }
        public string RegisterName { get; set; }
        public List<ListItemDTO> PaymentMethods { get; set; }
        public List<AccountTransactionDTO> Deposits { get; set; }
        public List<AccountTransactionDTO> Withdrawals { get; set; }
        public List<AccountTransactionDTO> DepositVoids { get; set; }
        public List<RegisterTransactionDTO> RegisterTransactions { get; set; }
        public List<FinancialSummaryRecordDTO> DepositsSummary { get; set; }
        public List<FinancialSummaryRecordDTO> SalesSummary { get; set; }
        public List<FinancialSummaryRecordDTO> PastSalesPaymentsSummary { get; set; }
        public List<FinancialSummaryRecordDTO> VoidInvoicesPaidCash { get; set; }
        public List<FinancialReportUserGroupInvoicesDTO> GroupInvoices { get; set; }
        public List<FinancialReportUserGroupInvoicesDTO> GroupVoidInvoices { get; set; }
        public FinancialSummaryRecordDTO VoidInvoicesNoRefundOrUnpaid { get; set; }
    }
}
