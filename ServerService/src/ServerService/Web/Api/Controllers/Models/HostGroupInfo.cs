namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// This is HostGroup without the created and modified audit fields.
    /// </summary>
    public class HostGroupInfo
    {
        public int? AppGroupId { get; set; }

        public int? DefaultGuestGroupId { get; set; }

        public int Id { get; set; }

        public string Name { get; set; }

        public int Options { get; set; }

        public int? SecurityProfileId { get; set; }

        public string SkinName { get; set; }
    }
}
