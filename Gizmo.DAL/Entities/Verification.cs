namespace Gizmo.DAL.Entities
{
    public partial class Verification : EntityBase
    {
        public global::SharedLib.VerificationStatus Status { get; set; }
        /// <summary>
        /// Each subtype declares its own Token navigation for this TokenId.
        /// </summary>
        public int TokenId { get; set; }
        public int? UserId { get; set; }
    }
}
