/*
 * Defines the stored user record: profile, contact, balance and status columns, plus virtual
 * navigation properties that Entity Framework maps to related tables. The ProtoInclude attributes
 * let ProtoBuf serialize a User reference as its UserMember or UserOperator subtype, using field
 * tags 100 and 101.
 */
namespace Gizmo.DAL.Entities
{
    [ProtoBuf.ProtoInclude(100, typeof(UserMember))]
    [ProtoBuf.ProtoInclude(101, typeof(UserOperator))]
    public partial class User : CreatedByOperatorBase, IDeletable, IUserNameEmail
    {
        public string Address { get; set; }
        /// <summary>
        /// Every collection navigation here starts as an empty HashSet, so code working on a newly
        /// constructed user can add children without checking for null first.
        /// </summary>
        public virtual ICollection<AppRating> AppRatings { get; set; } = new HashSet<AppRating>();
        public virtual ICollection<UserAttribute> Attributes { get; set; } = new HashSet<UserAttribute>();
        public int Balance { get; set; }
        /// <summary>
        /// This is nullable, unlike ScreenRecordingSetting below, which uses the same enum type but
        /// always holds a value.
        /// </summary>
        public global::SharedLib.BillingOption? BillingOptions { get; set; }
        public DateTime? BirthDate { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public DateTime CreatedTime { get; set; }
        /// <summary>
        /// NotMapped keeps BanNotes out of the database schema, so it is never saved or loaded. It
        /// also has no initializer, so it stays null until code assigns it.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public List<string> BanNotes { get; set; }
        public decimal Credit { get; set; }
        public string CreditEntryId { get; set; }
        public virtual ICollection<DepositTransaction> Deposits { get; set; } = new HashSet<DepositTransaction>();
        public byte[] ExtraData { get; set; }
        public string Fingerprint { get; set; }
        public string FirstName { get; set; }
        public int GroupId { get; set; }
        public virtual ICollection<InvoiceLine> InvoiceLines { get; set; } = new HashSet<InvoiceLine>();
        public virtual ICollection<Invoice> Invoices { get; set; } = new HashSet<Invoice>();
        public bool IsBanned { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsDisabled { get; set; }
        public bool IsInstantLoginEnabled { get; set; }
        /// <summary>
        /// Because this bool is nullable, three values can be stored: true, false or no value.
        /// </summary>
        public bool? IsNegativeBalanceAllowed { get; set; }
        public string LastName { get; set; }
        public virtual ICollection<PointTransaction> LoayalityPoints { get; set; } = new HashSet<PointTransaction>();
        public string Login { get; set; }
        public string MobilePhone { get; set; }
        public virtual ICollection<UserNote> Notes { get; set; } = new HashSet<UserNote>();
        public string Password { get; set; }
        public virtual ICollection<UserPermission> Permissions { get; set; } = new HashSet<UserPermission>();
        public string Phone { get; set; }
        public string PostCode { get; set; }
        public global::SharedLib.BillingOption ScreenRecordingSetting { get; set; }
        public global::SharedLib.Sex Sex { get; set; }
        public string SmartCardUID { get; set; }
        public DateTime StartTime { get; set; }
        public global::SharedLib.UserState State { get; set; }
        public virtual ICollection<UsageSession> UsageSessions { get; set; } = new HashSet<UsageSession>();
        public virtual ICollection<UserAgreementState> UserAgreementStates { get; set; } = new HashSet<UserAgreementState>();
        /// <summary>
        /// Single-valued navigations such as this one have no initializer, so they stay null until
        /// they are loaded or assigned.
        /// </summary>
        public virtual UserCredential UserCredential { get; set; }
        public virtual UserGroup UserGroup { get; set; }
        public int UserGroupId { get; set; }
        public int UserGroupId2 { get; set; }
        public virtual UserPicture UserPicture { get; set; }
        public virtual ICollection<UserSession> UserSessions { get; set; } = new HashSet<UserSession>();
        public virtual ICollection<UserSessionChange> UserSessionsChanges { get; set; } = new HashSet<UserSessionChange>();
        public string Username { get; set; }
    }
}
