namespace Gizmo.DAL.Entities
{
    public partial class Mapping : EntityBase
    {
        public string Label { get; set; }
        public string MountPoint { get; set; }
        /// <summary>
        /// Options is a flags type, so several values may be combined.
        /// </summary>
        public global::BelvaZo.MappingFlags Options { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// A bare int; its unit is not stated here.
        /// </summary>
        public int Size { get; set; }
        public string Source { get; set; }
        public global::BelvaZo.MountPointType Type { get; set; }
        public string Username { get; set; }
    }
}
