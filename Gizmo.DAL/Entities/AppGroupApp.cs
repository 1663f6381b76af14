namespace Gizmo.DAL.Entities
{
    public partial class AppGroupApp : EntityBase
    {
        public virtual App App { get; set; }
        /// <summary>
        /// Only App is navigable. AppGroupId has no navigation back to AppGroup.
        /// </summary>
        public int AppGroupId { get; set; }
        public int AppId { get; set; }
    }
}
