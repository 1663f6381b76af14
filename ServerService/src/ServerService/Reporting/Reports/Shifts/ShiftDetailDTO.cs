namespace ServerService.Reporting.Reports.Shifts
{
    /// <summary>
    /// Same money columns as ShiftDTO, per PaymentMethodId. Nothing here sums these rows into the
    /// parent shift.
    /// </summary>
    public class ShiftDetailDTO
    {
        public int PaymentMethodId { get; set; }
        public string PaymentMethodName { get; set; }
        public decimal StartCash { get; set; }
        public decimal Sales { get; set; }
        public decimal Deposits { get; set; }
        public decimal Withdrawals { get; set; }
        public decimal Refunds { get; set; }
        public decimal PayIns { get; set; }
        public decimal PayOuts { get; set; }
        public decimal Expected { get; set; }
        public decimal Counted { get; set; }
        public decimal Difference { get; set; }
    }
}
