namespace Gizmo.DAL.Entities
{
    public partial class HostComputer : Host
    {
        /// <summary>
        /// Hostname and MACAddress are kept as text.
        /// </summary>
        public string Hostname { get; set; }
        public string MACAddress { get; set; }
    }
}
