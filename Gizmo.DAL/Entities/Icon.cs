namespace Gizmo.DAL.Entities
{
    public partial class Icon : EntityBase
    {
        /// <summary>
        /// Raw bytes like ImageBase.Image, though Icon does not derive from ImageBase.
        /// </summary>
        public byte[] Image { get; set; }
    }
}
