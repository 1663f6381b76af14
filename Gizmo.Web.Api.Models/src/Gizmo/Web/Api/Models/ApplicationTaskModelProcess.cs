namespace Gizmo.Web.Api.Models;

/// <summary>
/// Process task: starts a program.
/// </summary>
public class ApplicationTaskModelProcess
{
    public string FileName { get; set; }

    public string Arguments { get; set; }

    public string WorkingDirectory { get; set; }

    public string Username { get; set; }

    public string Password { get; set; }

    /// <summary>
    /// Wait and NoWindow are separate bools, and both default to false when omitted.
    /// </summary>
    public bool Wait { get; set; }

    public bool NoWindow { get; set; }
}
