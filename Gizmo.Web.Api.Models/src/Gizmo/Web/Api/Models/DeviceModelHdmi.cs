namespace Gizmo.Web.Api.Models;

public class DeviceModelHdmi
{
    /// <summary>
    /// UniqueId is a free string; this type enforces no uniqueness on it.
    /// </summary>
    public string UniqueId { get; set; }
}
