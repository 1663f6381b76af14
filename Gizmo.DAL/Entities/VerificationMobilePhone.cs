namespace Gizmo.DAL.Entities
{
    public partial class VerificationMobilePhone : Verification
    {
        /// <summary>
        /// Unlike VerificationEmail, this also links User.
        /// </summary>
        public string PhoneNumber { get; set; }
        public virtual Token Token { get; set; }
        public virtual User User { get; set; }
    }
}
