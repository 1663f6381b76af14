using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a device.
/// </summary>
public class DeviceModelUpdate : IModelIntIdentifier, IDeviceModel
{
    public DeviceModelHdmi HdmiDevice { get; set; }

    public int Id { get; set; }

    public bool IsEnabled { get; set; }

    public string Name { get; set; }
}
