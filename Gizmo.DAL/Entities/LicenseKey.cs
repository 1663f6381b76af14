namespace Gizmo.DAL.Entities
{
    public partial class LicenseKey : EntityBase
    {
        /// <summary>
        /// Null when the key is not assigned to a host.
        /// </summary>
        public int? AssignedHostId { get; set; }
        public string Comment { get; set; }
        public Guid Guid { get; set; }
        public bool IsEnabled { get; set; }
        public virtual License License { get; set; }
        public int LicenseId { get; set; }
        /// <summary>
        /// The key value is held as raw bytes.
        /// </summary>
        public byte[] Value { get; set; }
    }
}
