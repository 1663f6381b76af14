namespace Gizmo.DAL.Entities
{
    public partial class Token : EntityBase
    {
        public string ConfirmationCode { get; set; }
        public int CreatedById { get; set; }
        public DateTime CreatedTime { get; set; }
        /// <summary>
        /// Expires is nullable, so any expiry check has to handle a token that has no expiry
        /// stored.
        /// </summary>
        public DateTime? Expires { get; set; }
        public bool IgnoreCreatedUpdate { get; set; }
        public bool IgnoreUpdatedUpdate { get; set; }
        /// <summary>
        /// ModifiedById is nullable while CreatedById is not.
        /// </summary>
        public int? ModifiedById { get; set; }
        public DateTime ModifiedTime { get; set; }
        public global::SharedLib.TokenStatus Status { get; set; }
        public global::Gizmo.TokenType Type { get; set; }
        public int? UserId { get; set; }
        public string Value { get; set; }
    }
}
