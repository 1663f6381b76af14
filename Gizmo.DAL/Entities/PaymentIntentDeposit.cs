namespace Gizmo.DAL.Entities
{
    public partial class PaymentIntentDeposit : PaymentIntent
    {
        /// <summary>
        /// Required, so a deposit intent always names its deposit payment.
        /// </summary>
        public int DepositPaymentId { get; set; }
    }
}
