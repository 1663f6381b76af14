namespace Gizmo.DAL.Entities
{
    public partial class UserAgreementState : EntityBase
    {
        /// <summary>
        /// A state belongs to one UserAgreementId and UserId pair.
        /// </summary>
        public global::Gizmo.UserAgreementAcceptState AcceptState { get; set; }
        public string UserAgreementAcceptance { get; set; }
        public int UserAgreementId { get; set; }
        public int UserId { get; set; }
    }
}
