namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// This is the base for HostComputer and HostEndpoint. Deleted hosts are still represented,
    /// flagged by IsDeleted, rather than absent.
    /// </summary>
    public class Host
    {
        public int CreatedById { get; set; }

        public DateTime CreatedTime { get; set; }

        public int? HostGroupId { get; set; }

        public int? IconId { get; set; }

        public int Id { get; set; }

        public bool IsDeleted { get; set; }

        public int ModifiedById { get; set; }

        public DateTime ModifiedTime { get; set; }

        public string Name { get; set; }

        public int Number { get; set; }

        public global::SharedLib.HostState State { get; set; }
    }
}
