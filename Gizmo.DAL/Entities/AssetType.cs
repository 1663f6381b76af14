namespace Gizmo.DAL.Entities
{
    public partial class AssetType : EntityBase
    {
        /// <summary>
        /// Assets of this type, linked by Asset.AssetTypeId.
        /// </summary>
        public virtual ICollection<Asset> Assets { get; set; } = new HashSet<Asset>();
        public string Description { get; set; }
        public string Name { get; set; }
    }
}
