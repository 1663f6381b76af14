namespace Gizmo.DAL.Entities
{
    public partial class UserOperator : User
    {
        public string Email { get; set; }
        /// <summary>
        /// A fresh Guid is assigned per instance, and seeding also sets one explicitly.
        /// </summary>
        public Guid Guid { get; set; } = Guid.NewGuid();
        public string Identification { get; set; }
        public string Name { get; set; }
        public string Tin { get; set; }
        public global::SharedLib.ShiftOption ShiftOptions { get; set; }
    }
}
