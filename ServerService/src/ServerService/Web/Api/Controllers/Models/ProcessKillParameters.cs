namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// ProcessId is nullable, so a request can leave it out.
    /// </summary>
    public class ProcessKillParameters
    {
        public int? ProcessId { get; set; }

        public string ProcessName { get; set; }

        public string ModulePath { get; set; }

        public bool Recurse { get; set; }

        public bool RespectPath { get; set; }

        public bool Tree { get; set; }
    }
}
