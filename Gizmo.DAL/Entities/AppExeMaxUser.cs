namespace Gizmo.DAL.Entities
{
    public partial class AppExeMaxUser : EntityBase
    {
        public int AppExeId { get; set; }
        /// <summary>
        /// Nullable, so a limit row may name no host group.
        /// </summary>
        public int? HostGroupId { get; set; }
        public int MaxUsers { get; set; }
    }
}
