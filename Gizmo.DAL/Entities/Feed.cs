namespace Gizmo.DAL.Entities
{
    public partial class Feed : EntityBase
    {
        /// <summary>
        /// Maximum is a plain int with no range enforced here.
        /// </summary>
        public int Maximum { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
    }
}
