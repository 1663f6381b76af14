namespace Gizmo.DAL.Entities
{
    public partial class ProductGroup : EntityBase
    {
        public int DisplayOrder { get; set; }
        public Guid Guid { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Sorting is a bare int here, with no enum type.
        /// </summary>
        public int SortOption { get; set; }
    }
}
