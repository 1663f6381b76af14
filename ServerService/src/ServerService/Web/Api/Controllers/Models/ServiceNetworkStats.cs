namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// The data counters are long, so totals beyond int.MaxValue (2,147,483,647) still fit.
    /// </summary>
    public class ServiceNetworkStats
    {
        public int Clients { get; set; }

        public int Managers { get; set; }

        public long DataReceived { get; set; }

        public long DataSent { get; set; }
    }
}
