using System;

namespace ServerService
{
    /// <summary>
    /// A user's money, points and time as the server computes them.
    /// </summary>
    [Serializable]
    public class UserBalance
    {
        public int UserId { get; set; }

        public decimal Deposits { get; set; }

        public int Points { get; set; }

        /// <summary>
        /// Unpaid invoices.
        /// </summary>
        public decimal OnInvoices { get; set; }

        /// <summary>
        /// Unpaid usage of closed sessions.
        /// </summary>
        public decimal OnInvoicedUsage { get; set; }

        /// <summary>
        /// Usage of the active session not yet invoiced.
        /// </summary>
        public decimal OnUncommitedUsage { get; set; }

        /// <summary>
        /// Seconds left on time products.
        /// </summary>
        public double TimeProduct { get; set; }

        /// <summary>
        /// Seconds left on fixed time offers.
        /// </summary>
        public double TimeFixed { get; set; }

        public decimal Balance { get; set; }

        public decimal AvailableBalance { get; set; }

        public decimal CreditLimit { get; set; }

        public decimal MinimumOverdraft { get; set; }

        public decimal MaximumOverdraft { get; set; }

        /// <summary>
        /// Seconds the user can still use, credit included; null without limit.
        /// </summary>
        public int? AvailableCreditedTime { get; set; }

        /// <summary>
        /// Seconds the user can still use; null without limit.
        /// </summary>
        public int? AvailableTime { get; set; }
    }
}
