using System;
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Configuration;

namespace ServerService.Reporting
{
    /// <summary>
    /// One account transaction row. Quantity and Qty, and CreatedTime and CreateDate, are
    /// independent properties; setting one never sets the other.
    /// </summary>
    public class AccountTransactionDTO
    {
        public int PaymentMethodId { get; set; }
        public string PaymentMethodName { get; set; }
        public int Quantity { get; set; }
        public DepositTransactionType TransactionType { get; set; }
        public decimal Total { get; set; }
        public bool IsVoid { get; set; }
        public decimal Amount { get; set; }
        public DateTime CreatedTime { get; set; }
        public bool UserIsGuest { get; set; }
        public int AccountType { get; set; }
        public int OperatorId { get; set; }
        public int UserGroupId { get; set; }
        public int InvoiceId { get; set; }
        public string Credit { get; set; }
        public string Debit { get; set; }
        public DateTime CreateDate { get; set; }
        public string Description { get; set; }
        public decimal Discount { get; set; }
        public int ProductId { get; set; }
        public int Qty { get; set; }
        public string Register { get; set; }
        public decimal Tax { get; set; }
        public int ShiftDocumentId { get; set; }
        public int AccountId { get; set; }
        public string Account { get; set; }
        public decimal Value { get; set; }
    }
}
