namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// CreatedById, BillingOptions and IsNegativeBalanceAllowed are nullable here, so a member can
    /// be sent without its own value for them.
    /// </summary>
    public class UserMember
    {
        public string Address { get; set; }

        public global::SharedLib.BillingOption? BillingOptions { get; set; }

        public DateTime? BirthDate { get; set; }

        public string City { get; set; }

        public string Country { get; set; }

        public int? CreatedById { get; set; }

        public DateTime CreatedTime { get; set; }

        /// <summary>
        /// DisabledDate and EnableDate are nullable and are kept apart from the IsDisabled flag.
        /// </summary>
        public DateTime? DisabledDate { get; set; }

        public string Email { get; set; }

        public DateTime? EnableDate { get; set; }

        public string FirstName { get; set; }

        public Guid Guid { get; set; }

        public int Id { get; set; }

        public string Identification { get; set; }

        public bool IsDeleted { get; set; }

        public bool IsDisabled { get; set; }

        public bool? IsNegativeBalanceAllowed { get; set; }

        public bool IsPersonalInfoRequested { get; set; }

        public string LastName { get; set; }

        public string MobilePhone { get; set; }

        public int ModifiedById { get; set; }

        public DateTime ModifiedTime { get; set; }

        public string Phone { get; set; }

        public string PostCode { get; set; }

        public global::SharedLib.Sex Sex { get; set; }

        public string SmartCardUID { get; set; }

        /// <summary>
        /// UserGroupId is not nullable, so every member carries a group id.
        /// </summary>
        public int UserGroupId { get; set; }

        public string Username { get; set; }
    }
}
