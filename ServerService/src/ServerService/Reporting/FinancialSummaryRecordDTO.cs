namespace ServerService.Reporting
{
    /// <summary>
    /// One total per payment method, with a count and a void flag.
    /// </summary>
    public class FinancialSummaryRecordDTO
    {
        public decimal Value { get; set; }
        public bool InvoiceIsVoided { get; set; }
        public int PaymentMethodId { get; set; }
        public string PaymentMethodName { get; set; }
        public int Quantity { get; set; }
    }
}
