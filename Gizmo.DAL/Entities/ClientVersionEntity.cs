namespace Gizmo.DAL.Entities
{
    public partial class ClientVersionEntity : EntityBase
    {
        public string AchiveName { get; set; }
        /// <summary>
        /// Nullable, so a version may carry no creation time.
        /// </summary>
        public DateTime? CreatedTime { get; set; }
        public string FullName { get; set; }
        public string VersionDescription { get; set; }
        public string VersionNumber { get; set; }
    }
}
