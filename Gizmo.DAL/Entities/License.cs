namespace Gizmo.DAL.Entities
{
    public partial class License : EntityBase
    {
        public virtual ICollection<AppExeLicense> AppExes { get; set; } = new HashSet<AppExeLicense>();
        /// <summary>
        /// Plain text columns; nothing here types or validates them.
        /// </summary>
        public string Assembly { get; set; }
        /// <summary>
        /// Expiry is stored as a string, not a DateTime, so readers must parse it.
        /// </summary>
        public string Expires { get; set; }
        public Guid Guid { get; set; }
        /// <summary>
        /// Local and server expiry are kept in four separate flags, for full and trial expiry each.
        /// </summary>
        public bool IsLocalExpired { get; set; }
        public bool IsLocalTrialExpired { get; set; }
        public bool IsServerExpired { get; set; }
        public bool IsServerTrialExpired { get; set; }
        public virtual ICollection<LicenseKey> LicenseKeys { get; set; } = new HashSet<LicenseKey>();
        /// <summary>
        /// State is free text, not an enum.
        /// </summary>
        public string LicenseState { get; set; }
        public string Name { get; set; }
        public string Partner { get; set; }
        /// <summary>
        /// Both a partner name and an id are stored, and nothing here keeps them in step.
        /// </summary>
        public int PartnerId { get; set; }
        public string Plugin { get; set; }
        public DateTime RecordDate { get; set; }
        public int TotalCount { get; set; }
        /// <summary>
        /// A bare int with no enum type behind it here.
        /// </summary>
        public int Type { get; set; }
    }
}
