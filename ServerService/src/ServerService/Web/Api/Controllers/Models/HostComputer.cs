namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// This adds the machine's Hostname and MACAddress to the Host fields.
    /// </summary>
    public class HostComputer : Host
    {
        public string Hostname { get; set; }

        public string MACAddress { get; set; }
    }
}
