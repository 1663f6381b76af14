using Gizmo;
using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A device as the web API returns it.
/// </summary>
public class DeviceModel : IWebApiModel
{
    public DeviceType DeviceType { get; set; }

    public DeviceModelHdmi HdmiDevice { get; set; }

    public int Id { get; set; }

    public bool IsEnabled { get; set; }

    public string Name { get; set; }
}
