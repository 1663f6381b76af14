namespace Gizmo.Web.Api.Kkt.Commands.Input.Common
{
    /// <summary>
    /// Base for all incoming replies: the fields every server answer carries.
    /// </summary>
    internal class CommandResponse
    {
        public string Command { get; set; } = string.Empty;
        public string IdCommand { get; set; } = string.Empty;
        public int NumDevice { get; set; }
        public string? Message { get; set; }
        public string? Error { get; set; }
        public int Status { get; set; }
    }
}
