namespace Gizmo.DAL.Entities
{
    public partial class CreditEntity : EntityBase
    {
        public DateTime? CreatedTime { get; set; }
        public int? CreatedUserId { get; set; }
        public decimal Credit { get; set; }
        /// <summary>
        /// The overdraft limits are nullable ints, while Credit is a decimal.
        /// </summary>
        public int? MaximumOverdraft { get; set; }
        public int? MinimumOverdraft { get; set; }
        public DateTime? UpdatedTime { get; set; }
        public int? UpdatedUserId { get; set; }
        public int UserId { get; set; }

        /// <summary>
        /// The credit state of the user; no credit row gives no info.
        /// </summary>
        public static explicit operator global::Gizmo.Web.Api.Models.UserCreditInfo(CreditEntity credit)
        {
            // A missing credit row maps to null rather than throwing.
            if (credit == null)
                return null;
            // Only the user, the credit and the overdraft limits are carried over. Times and
            // editor ids are dropped.
            return new global::Gizmo.Web.Api.Models.UserCreditInfo
            {
                UserId = credit.UserId,
                Credit = credit.Credit,
                MinimumOverdraft = credit.MinimumOverdraft,
                MaximumOverdraft = credit.MaximumOverdraft
            };
        }
    }
}
