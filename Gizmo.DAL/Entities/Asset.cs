namespace Gizmo.DAL.Entities
{
    public partial class Asset : EntityBase
    {
        /// <summary>
        /// AssetType lists these rows in its Assets collection.
        /// </summary>
        public int AssetTypeId { get; set; }
        public string Barcode { get; set; }
        public bool IsEnabled { get; set; }
        public string Number { get; set; }
        public string SerialNumber { get; set; }
        public string SmartCardUID { get; set; }
        public string Tag { get; set; }
    }
}
