using System;

namespace ServerService.Reporting
{
    /// <summary>
    /// One payment toward an invoice.
    /// </summary>
    public class InvoicePaymentDTO
    {
        /// <summary>
        /// Only CreatedTime is nullable. CreateDate, PaymentDate and VoidCreatedTime default to
        /// DateTime.MinValue when unset.
        /// </summary>
        public DateTime? CreatedTime { get; set; }
        public decimal Amount { get; set; }
        public decimal RefundedAmount { get; set; }
        public int PaymentMethodId { get; set; }
        public string PaymentMethodName { get; set; }
        /// <summary>
        /// Operator, register and shift are nullable, so a payment may lack any of them.
        /// </summary>
        public int? OperatorId { get; set; }
        public string OperatorName { get; set; }
        public int? RegisterId { get; set; }
        public string RegisterName { get; set; }
        public int? ShiftId { get; set; }
        public int UserGroupId { get; set; }
        public bool IsGuest { get; set; }
        public int AccountType { get; set; }
        public int MethodId { get; set; }
        public int AccountId { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime PaymentDate { get; set; }
        public string Reference { get; set; }
        public int InvoiceId { get; set; }
        public string Timestamp { get; set; }
        public string TransactionType { get; set; }
        public string InvoiceGuid { get; set; }
        public string ClientGuid { get; set; }
        public string CertificateCode { get; set; }
        public string Uin { get; set; }
        public decimal ConnectValueCardDescriptions { get; set; }
        public decimal CardValue { get; set; }
        public decimal CashValue { get; set; }
        public decimal CertificateAmount { get; set; }
        public decimal CreditNoteAmount { get; set; }
        public decimal LoyalityCardAmount { get; set; }
        public string LoyalityCardName { get; set; }
        public string LoyalityCardNumber { get; set; }
        public string RefundInvoiceGuid { get; set; }
        public DateTime VoidCreatedTime { get; set; }
        public int RefundMethodId { get; set; }
        public decimal Value { get; set; }
        public decimal ValueRefunded { get; set; }
        /// <summary>
        /// RefundStatus, RefundedAmount and ValueRefunded are stored separately, and none is
        /// derived from another.
        /// </summary>
        public SharedLib.RefundStatus RefundStatus { get; set; }
        public bool InvoiceIsVoided { get; set; }
        public decimal InvoiceTotal { get; set; }
        public decimal InvoiceOutstanding { get; set; }
    }
}
