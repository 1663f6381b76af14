namespace Gizmo.Web.Api.Models;

/// <summary>
/// Seven independent switches; each bool defaults to false when not set.
/// </summary>
public class ApplicationExecutableModelOptions
{
    public bool AutoLaunch { get; set; }

    public bool IgnoreConcurrentExecutionLimit { get; set; }

    public bool KillChildren { get; set; }

    public bool MonitorChildren { get; set; }

    public bool MultiRun { get; set; }

    public bool QuickLaunch { get; set; }

    public bool ShellExecute { get; set; }
}
