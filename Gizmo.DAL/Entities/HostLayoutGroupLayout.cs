namespace Gizmo.DAL.Entities
{
    public partial class HostLayoutGroupLayout : EntityBase
    {
        public int Height { get; set; }
        /// <summary>
        /// HostId has no navigation property.
        /// </summary>
        public int HostId { get; set; }
        public int HostLayoutGroupId { get; set; }
        public bool IsHidden { get; set; }
        public int Width { get; set; }
        /// <summary>
        /// X, Y, Width and Height are ints, with no range enforced here.
        /// </summary>
        public int X { get; set; }
        public int Y { get; set; }
    }
}
