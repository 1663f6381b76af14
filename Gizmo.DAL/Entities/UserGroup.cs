namespace Gizmo.DAL.Entities
{
    public partial class UserGroup : EntityBase, IDeletable
    {
        public int? AppGroupId { get; set; }
        public int Balance { get; set; }
        /// <summary>
        /// The seeded "Members" group points this at the id generated for the seeded "Default" bill
        /// profile.
        /// </summary>
        public int? BillProfileId { get; set; }
        public global::SharedLib.BillingOption BillingOptions { get; set; }
        /// <summary>
        /// The seeded group sets neither CreatedById nor ModifiedById, so both stay 0 there.
        /// </summary>
        public int CreatedById { get; set; }
        public DateTime CreatedTime { get; set; }
        /// <summary>
        /// CreditLimit is nullable, so a group can have no limit value stored.
        /// </summary>
        public decimal? CreditLimit { get; set; }
        public global::SharedLib.CreditLimitOptionType CreditLimitOptions { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// The Dissalowed spellings are the property names as they stand, and renaming them changes
        /// the mapping.
        /// </summary>
        public virtual ICollection<UserGroupHostDisallowed> DissalowedHostGroups { get; set; } = new HashSet<UserGroupHostDisallowed>();
        public virtual ICollection<ProductUserGroupDisallowed> DissalowedProducts { get; set; } = new HashSet<ProductUserGroupDisallowed>();
        public int GroupId { get; set; }
        public string GroupName { get; set; }
        public bool IsAgeRatingEnabled { get; set; }
        /// <summary>
        /// Seeding creates exactly one group with IsDefault set, named "Members".
        /// </summary>
        public bool IsDefault { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsNegativeBalanceAllowed { get; set; }
        public bool IsRoot { get; set; }
        public bool IsWaitingLinePriorityEnabled { get; set; }
        public int ModifiedById { get; set; }
        public DateTime ModifiedTime { get; set; }
        public string Name { get; set; }
        public global::SharedLib.UserGroupOptionType Options { get; set; }
        public global::SharedLib.GroupOverrides Overrides { get; set; }
        public int Points { get; set; }
        public int PointsAwardOptions { get; set; }
        public decimal PointsMoneyRatio { get; set; }
        public decimal PointsTimeRatio { get; set; }
        public virtual ICollection<ProductUserPrice> ProductPrices { get; set; } = new HashSet<ProductUserPrice>();
        public global::SharedLib.UserInfoTypes RequiredUserInfo { get; set; }
        public int? SecurityProfileId { get; set; }
        /// <summary>
        /// UserGroupId has no column of its own; writing it changes Id.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public int UserGroupId { get => Id; set => Id = value; }
        public int WaitingLinePriority { get; set; }
    }
}
