namespace Gizmo.DAL.Entities
{
    public partial class UserAttribute : EntityBase
    {
        /// <summary>
        /// CreatedById and ModifiedById are not nullable, so both must hold an id on save.
        /// </summary>
        public int AttributeId { get; set; }
        public int CreatedById { get; set; }
        public DateTime CreatedTime { get; set; }
        public int ModifiedById { get; set; }
        public DateTime ModifiedTime { get; set; }
        public int UserId { get; set; }
        public string Value { get; set; }
    }
}
