using Gizmo;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the devices list.
/// </summary>
public class DevicesFilter : IModelFilter<DeviceModel>
{
    public DeviceType? DeviceType { get; set; }

    public ModelFilterPagination Pagination { get; set; }
}
