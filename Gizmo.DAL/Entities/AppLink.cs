namespace Gizmo.DAL.Entities
{
    public partial class AppLink : EntityBase
    {
        public int AppId { get; set; }
        public string Caption { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// DisplayOrder sorts the links of one app.
        /// </summary>
        public int DisplayOrder { get; set; }
        public Guid Guid { get; set; }
        public string Url { get; set; }
    }
}
