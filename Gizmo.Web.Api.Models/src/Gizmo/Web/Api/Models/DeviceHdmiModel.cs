namespace Gizmo.Web.Api.Models;

/// <summary>
/// A device hdmi as the web API returns it.
/// </summary>
public class DeviceHdmiModel
{
}
