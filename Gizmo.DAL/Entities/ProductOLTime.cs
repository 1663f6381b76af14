namespace Gizmo.DAL.Entities
{
    public partial class ProductOLTime : ProductOLExtended
    {
        /// <summary>
        /// References the time product by id only.
        /// </summary>
        public int ProductTimeId { get; set; }
    }
}
