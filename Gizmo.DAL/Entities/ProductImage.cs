namespace Gizmo.DAL.Entities
{
    public partial class ProductImage : ImageBase
    {
        /// <summary>
        /// Links the image to its product by id only.
        /// </summary>
        public int ProductId { get; set; }
    }
}
