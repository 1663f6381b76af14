namespace Gizmo.DAL.Entities
{
    public partial class SecurityProfileRestriction : EntityBase
    {
        /// <summary>
        /// Parameter is free text stored next to an int Type, and neither is checked here.
        /// </summary>
        public string Parameter { get; set; }
        public int SecurityProfileId { get; set; }
        public int Type { get; set; }
    }
}
