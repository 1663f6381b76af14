namespace Gizmo.DAL.Entities
{
    public partial class TaskBase : EntityBase
    {
        /// <summary>
        /// Unlike UserMember.Guid, no value is assigned here, so a new task has Guid.Empty until
        /// one is set.
        /// </summary>
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public virtual ICollection<AppExeTask> UsedByAppExe { get; set; } = new HashSet<AppExeTask>();
        public virtual ICollection<ClientTask> UsedByTask { get; set; } = new HashSet<ClientTask>();
    }
}
