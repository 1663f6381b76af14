namespace Gizmo.DAL.Entities
{
    public partial class Attribute : EntityBase
    {
        public int CreatedById { get; set; }
        public DateTime CreatedTime { get; set; }
        /// <summary>
        /// FriendlyName is kept beside the stored Name.
        /// </summary>
        public string FriendlyName { get; set; }
        public int ModifiedById { get; set; }
        public DateTime ModifiedTime { get; set; }
        public string Name { get; set; }
    }
}
