namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// This adds the MaximumUsers limit to the Host fields.
    /// </summary>
    public class HostEndpoint : Host
    {
        public int MaximumUsers { get; set; }
    }
}
