using Gizmo.Web.Api.Models;

namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the device model and its create and update models share.
/// </summary>
public interface IDeviceModel
{
    DeviceModelHdmi HdmiDevice { get; set; }

    bool IsEnabled { get; set; }

    string Name { get; set; }
}
