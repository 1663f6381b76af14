namespace Gizmo.DAL.Entities
{
    public partial class AppCategory : EntityBase
    {
        public string Name { get; set; }
        /// <summary>
        /// Nullable: a category with no parent has no ParentId.
        /// </summary>
        public int? ParentId { get; set; }
    }
}
