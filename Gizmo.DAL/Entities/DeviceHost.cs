namespace Gizmo.DAL.Entities
{
    public partial class DeviceHost : EntityBase
    {
        public int ClientServiceRestartCounter { get; set; }
        public virtual Device Device { get; set; }
        /// <summary>
        /// DeviceHdmiId and DeviceId are both required. Only DeviceId has a navigation property.
        /// </summary>
        public int DeviceHdmiId { get; set; }
        public int DeviceId { get; set; }
        public int HostId { get; set; }
        /// <summary>
        /// OneTimeToken and Token are kept as plain strings on the link row.
        /// </summary>
        public string OneTimeToken { get; set; }
        public global::SharedLib.DeviceState State { get; set; }
        public string Token { get; set; }
        public int Type { get; set; }
    }
}
