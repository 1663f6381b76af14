namespace Gizmo.DAL.Entities
{
    public partial class HostLayoutGroupImage : EntityBase
    {
        /// <summary>
        /// Raw image bytes with no other fields.
        /// </summary>
        public byte[] Image { get; set; }
    }
}
