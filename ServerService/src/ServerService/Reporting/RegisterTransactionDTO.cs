using System;
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Configuration;

namespace ServerService.Reporting
{
    /// <summary>
    /// Total, Amount and Value are independent decimals; nothing here derives one from another, so
    /// set each.
    /// </summary>
    public class RegisterTransactionDTO
    {
        public string PaymentMethodName { get; set; }
        public RegisterTransactionType TransactionType { get; set; }
        public int Quantity { get; set; }
        public decimal Total { get; set; }
        public decimal Amount { get; set; }
        public decimal Value { get; set; }
        public int OperatorId { get; set; }
        public DateTime CreatedTime { get; set; }
    }
}
