namespace Gizmo.DAL.Entities
{
    public partial class Setting : EntityBase
    {
        /// <summary>
        /// A setting is addressed by GroupName and Name together, and its Value is stored as text.
        /// </summary>
        public string GroupName { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
