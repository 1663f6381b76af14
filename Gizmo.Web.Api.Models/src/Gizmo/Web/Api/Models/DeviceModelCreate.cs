using Gizmo;
using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a device.
/// </summary>
public class DeviceModelCreate : IDeviceModel
{
    public DeviceType DeviceType { get; set; }

    public DeviceModelHdmi HdmiDevice { get; set; }

    public bool IsEnabled { get; set; }

    public string Name { get; set; }
}
