namespace Gizmo.Server.Services.Reports
{
    /// <summary>
    /// Total and count of the amounts of one payment method.
    /// </summary>
    public class PaymentSummary
    {
        public int PaymentMethodId { get; set; }

        public string PaymentMethodName { get; set; }

        public decimal Amount { get; set; }

        public int Count { get; set; }
    }
}
