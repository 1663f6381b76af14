namespace Gizmo.DAL.Entities
{
    public partial class AppExeExecution : EntityBase
    {
        public virtual AppExe AppExe { get; set; }
        public DateTime CreatedTime { get; set; }
        public DateTime? StopTime { get; set; }
        public int? UserId { get; set; }
    }
}
