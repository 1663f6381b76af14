namespace Gizmo.DAL.Entities
{
    public partial class AppEnterprise : EntityBase
    {
        /// <summary>
        /// An enterprise serves both as developer and as publisher of an App.
        /// </summary>
        public Guid Guid { get; set; }
        public string Name { get; set; }
    }
}
