namespace ServerService.Web.Api.Controllers.Models
{
    public class UserSpending
    {
        public int UserId { get; set; }

        public string Username { get; set; }

        public decimal Deposits { get; set; }

        public decimal Cash { get; set; }

        public decimal CreditCard { get; set; }

        /// <summary>
        /// The spending report casts a summed decimal into this int, which drops any fraction.
        /// </summary>
        public int Points { get; set; }
    }
}
