namespace Gizmo.DAL.Entities
{
    public partial class HostLayoutGroup : EntityBase
    {
        public int DisplayOrder { get; set; }
        /// <summary>
        /// The image is held inline as bytes.
        /// </summary>
        public byte[] Image { get; set; }
        public virtual ICollection<HostLayoutGroupLayout> Layouts { get; set; } = new HashSet<HostLayoutGroupLayout>();
        public string Name { get; set; }
    }
}
