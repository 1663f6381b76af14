namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// HostGroupInfo carries the same settings without the audit fields. A field added here may
    /// belong there too.
    /// </summary>
    public class HostGroup
    {
        public int? AppGroupId { get; set; }

        public int CreatedById { get; set; }

        public DateTime CreatedTime { get; set; }

        public int? DefaultGuestGroupId { get; set; }

        public int Id { get; set; }

        public int ModifiedById { get; set; }

        public DateTime ModifiedTime { get; set; }

        public string Name { get; set; }

        public int Options { get; set; }

        public int? SecurityProfileId { get; set; }

        public string SkinName { get; set; }
    }
}
