namespace Gizmo.DAL.Entities
{
    public partial class UserPermission : EntityBase
    {
        /// <summary>
        /// Seeding grants the admin Type "WebApi", "Reports" and "Manager", each with Value "*".
        /// </summary>
        public string Type { get; set; }
        public int UserId { get; set; }
        public string Value { get; set; }
    }
}
