using System;
using System.Collections.Generic;

namespace ServerService.Reporting
{
    /// <summary>
    /// One invoice header for reports.
    /// </summary>
    public class InvoiceDTO
    {
        /// <summary>
        /// InvoiceId and Id are separate properties, and nothing keeps them equal.
        /// </summary>
        public int InvoiceId { get; set; }
        public DateTime? CreatedTime { get; set; }
        /// <summary>
        /// UserId, OperatorId and RegisterId are nullable, so an invoice may lack any of them.
        /// </summary>
        public int? UserId { get; set; }
        public decimal Tax { get; set; }
        public decimal Value { get; set; }
        public decimal Outstanding { get; set; }
        public bool IsVoided { get; set; }
        public int Quantity { get; set; }
        public int? OperatorId { get; set; }
        public string OperatorName { get; set; }
        public int? RegisterId { get; set; }
        public string RegisterName { get; set; }
        public string UserName { get; set; }
        public string OrderSource { get; set; }
        public decimal PointsValue { get; set; }
        public decimal PointsAward { get; set; }
        public decimal RefundedAmount { get; set; }
        public int Id { get; set; }
        public DateTime InvoiceDate { get; set; }
        public string InvoiceType { get; set; }
        public string Register { get; set; }
        public decimal TotalAmount { get; set; }
        public string State { get; set; }
        public int TableId { get; set; }
        /// <summary>
        /// Transactions is an untyped list that starts null.
        /// </summary>
        public List<object> Transactions { get; set; }
        public int UserGroupId { get; set; }
        public string GamingMachineLabel { get; set; }
        public string CustomerFirstName { get; set; }
        public string CustomerLastName { get; set; }
        public string InvoiceHash { get; set; }
        public decimal InvoiceTotalAmount { get; set; }
        public string InvoicePrimaryCurrencyName { get; set; }
    }
}
