using Gizmo.Web.Api.Models.Abstractions;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A log as the web API returns it.
/// </summary>
public class LogModel : IWebApiModel
{
    /// <summary>
    /// Category is a non-nullable enum, so it always holds a value, unlike MessageType and
    /// ModuleType.
    /// </summary>
    public LogCategories Category { get; set; }

    public int? HostNumber { get; set; }

    public string Hostname { get; set; }

    public int Id { get; set; }

    public string Message { get; set; }

    public EventTypes? MessageType { get; set; }

    public ModuleEnum? ModuleType { get; set; }

    public string ModuleVersion { get; set; }

    public DateTime Time { get; set; }
}
