namespace Gizmo.DAL.Entities
{
    public partial class AppExeExecution : EntityBase
    {
        public virtual AppExe AppExe { get; set; }
        public int AppExeId { get; set; }
        /// <summary>
        /// Nullable, so an execution need not be tied to a license.
        /// </summary>
        public int? AppExeLicenseId { get; set; }
        public DateTime CreatedTime { get; set; }
        public double Span { get; set; }
        /// <summary>
        /// StopTime is nullable, and Span is stored separately as a double.
        /// </summary>
        public DateTime? StopTime { get; set; }
        public virtual UserMember User { get; set; }
        public int UserId { get; set; }
        public virtual UserSession UserSession { get; set; }
        public int? UserSessionId { get; set; }
    }
}
