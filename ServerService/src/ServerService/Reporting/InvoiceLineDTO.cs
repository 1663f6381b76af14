using System;

namespace ServerService.Reporting
{
    /// <summary>
    /// One invoice line. IsProduct, IsTimeOffer, IsBundle, IsInBundle, IsSession and IsFixedTime
    /// are set independently, and nothing here makes them exclusive.
    /// </summary>
    public class InvoiceLineDTO
    {
        public bool IsFixedTime { get; set; }
        public bool IsSession { get; set; }
        public int? OperatorId { get; set; }
        public int AccountType { get; set; }
        public DateTime CreatedTime { get; set; }
        /// <summary>
        /// Quantity is decimal and Qty is int; they are not linked.
        /// </summary>
        public decimal Quantity { get; set; }
        public int Id { get; set; }
        /// <summary>
        /// Starts null, so InvoiceId holds the header's key apart from this object.
        /// </summary>
        public InvoiceDTO IssuedInvoiceHeader { get; set; }
        public int ProductId { get; set; }
        public int Qty { get; set; }
        public decimal TotalAmount { get; set; }
        public int ProductValueId { get; set; }
        public string ProductValueName { get; set; }
        public decimal ProductValueSKU { get; set; }
        public decimal EstimatedBasedOnWholesalePrice { get; set; }
        public int InvoiceId { get; set; }
        public string OperatorName { get; set; }
        public int CreditCount { get; set; }
        public string CreditEstimatedWholesalePriceInSellingCurrency { get; set; }
        public string CreditSaleAmountInPriceCurrency { get; set; }
        public int ReceiptId { get; set; }
        public string ReceiptGuid { get; set; }
        public int RegisterId { get; set; }
        public string RegisterName { get; set; }
        public string SaleAmountInPriceCurrency { get; set; }
        public string Timestamp { get; set; }
        public string TransactionType { get; set; }
        public string WholesalePriceInSellingCurrency { get; set; }
        public int SellingCurrencyId { get; set; }
        public string WDASCustomsData { get; set; }
        public decimal SaleAmountCredit { get; set; }
        public decimal PriceCurrencyDiscount { get; set; }
        public decimal SaleAmountMinusDiscountInCredit { get; set; }
        public string SaleAmountMinusDiscountInPriceCurrency { get; set; }
        public string InvoiceGuid { get; set; }
        public string ClientGuid { get; set; }
        public string[] ReceiptLinesAdditionalFieldsHistories { get; set; }
        public decimal ConnectValueCardDescriptions { get; set; }
        public int InvoiceLineId { get; set; }
        public bool IsVoided { get; set; }
        public bool IsTimeOffer { get; set; }
        public bool IsProduct { get; set; }
        public bool IsBundle { get; set; }
        public bool IsInBundle { get; set; }
        public string ProductName { get; set; }
        public decimal UnitPrice { get; set; }
        /// <summary>
        /// The cost fields are nullable, so a line can lack a known cost.
        /// </summary>
        public decimal? UnitCost { get; set; }
        public decimal? TotalCost { get; set; }
        public decimal Value { get; set; }
        public decimal TaxRate { get; set; }
        public decimal Tax { get; set; }
        public string UserGroupName { get; set; }
        public int? ShiftId { get; set; }
        public string Package { get; set; }
        /// <summary>
        /// VoidedTime and VoidOperatorId are nullable, and IsVoided is set separately from them.
        /// </summary>
        public DateTime? VoidedTime { get; set; }
        public int? VoidOperatorId { get; set; }
    }
}
