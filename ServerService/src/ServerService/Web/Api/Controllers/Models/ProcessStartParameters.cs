namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// These property names match System.Diagnostics.ProcessStartInfo, apart from Username.
    /// </summary>
    public class ProcessStartParameters
    {
        public string FileName { get; set; }

        public string Arguments { get; set; }

        public string WorkingDirectory { get; set; }

        public bool CreateNoWindow { get; set; }

        public bool UseShellExecute { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }
    }
}
