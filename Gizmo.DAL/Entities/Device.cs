namespace Gizmo.DAL.Entities
{
    public partial class Device : EntityBase
    {
        /// <summary>
        /// Join rows that link the device to hosts.
        /// </summary>
        public virtual ICollection<DeviceHost> Hosts { get; set; } = new HashSet<DeviceHost>();
        public bool IsEnabled { get; set; }
        public string Name { get; set; }
    }
}
