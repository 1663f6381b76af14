using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A device host as the web API returns it.
/// </summary>
public class DeviceHostModel : IWebApiModel
{
    public int DeviceId { get; set; }

    public int HostId { get; set; }

    public int Id { get; set; }
}
