namespace Gizmo.DAL.Entities
{
    public partial class VerificationEmail : Verification
    {
        /// <summary>
        /// This adds Email to the base verification row.
        /// </summary>
        public string Email { get; set; }
        public virtual Token Token { get; set; }
    }
}
