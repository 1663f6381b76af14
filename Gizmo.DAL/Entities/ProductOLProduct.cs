namespace Gizmo.DAL.Entities
{
    public partial class ProductOLProduct : ProductOLExtended
    {
        /// <summary>
        /// Free-text mark on the line.
        /// </summary>
        public string Mark { get; set; }
        public int ProductId { get; set; }
    }
}
