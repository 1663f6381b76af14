namespace Gizmo.DAL.Entities
{
    public partial class DeviceHdmi : Device
    {
        /// <summary>
        /// DeviceHdmi derives from Device and also holds its own Device navigation.
        /// </summary>
        public virtual Device Device { get; set; }
        public string DeviceProfile { get; set; }
        public string DeviceProfileName { get; set; }
        public string UniqueId { get; set; }
    }
}
