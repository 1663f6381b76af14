namespace Gizmo.DAL.Entities
{
    public partial class MonetaryUnit : EntityBase, IDeletable
    {
        /// <summary>
        /// Audit ids and times are all required on this type.
        /// </summary>
        public int CreatedById { get; set; }
        public DateTime CreatedTime { get; set; }
        public int DisplayOrder { get; set; }
        public bool IsDeleted { get; set; }
        public int ModifiedById { get; set; }
        public DateTime ModifiedTime { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The unit's value is stored as a string, not a decimal.
        /// </summary>
        public string Value { get; set; }
    }
}
