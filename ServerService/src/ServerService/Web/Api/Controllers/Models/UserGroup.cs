namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// The app group, bill profile and security profile ids are nullable, so a group can be sent
    /// without any of these links. CreditLimit is likewise optional.
    /// </summary>
    public class UserGroup
    {
        public int? AppGroupId { get; set; }

        public int? BillProfileId { get; set; }

        public global::SharedLib.BillingOption BillingOptions { get; set; }

        public int CreatedById { get; set; }

        public DateTime CreatedTime { get; set; }

        public decimal? CreditLimit { get; set; }

        public global::SharedLib.CreditLimitOptionType CreditLimitOptions { get; set; }

        public string Description { get; set; }

        public int Id { get; set; }

        public bool IsAgeRatingEnabled { get; set; }

        public bool IsDefault { get; set; }

        public bool IsNegativeBalanceAllowed { get; set; }

        public bool IsWaitingLinePriorityEnabled { get; set; }

        public int ModifiedById { get; set; }

        public DateTime ModifiedTime { get; set; }

        public string Name { get; set; }

        public global::SharedLib.UserGroupOptionType Options { get; set; }

        public global::SharedLib.GroupOverrides Overrides { get; set; }

        public int Points { get; set; }

        /// <summary>
        /// PointsAwardOptions is a plain int, while the other option fields use SharedLib types.
        /// </summary>
        public int PointsAwardOptions { get; set; }

        public decimal PointsMoneyRatio { get; set; }

        public decimal PointsTimeRatio { get; set; }

        public global::SharedLib.UserInfoTypes RequiredUserInfo { get; set; }

        public int? SecurityProfileId { get; set; }

        public int WaitingLinePriority { get; set; }
    }
}
