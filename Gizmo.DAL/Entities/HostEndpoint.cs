namespace Gizmo.DAL.Entities
{
    public partial class HostEndpoint : Host
    {
        public global::Gizmo.DeviceType DeviceType { get; set; }
        public DateTime DisconnectTime { get; set; }
        /// <summary>
        /// MaximumUsers is separate from Host.MaximumSessions.
        /// </summary>
        public int MaximumUsers { get; set; }
    }
}
