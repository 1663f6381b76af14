namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the device host list.
/// </summary>
public class DeviceHostFilter : IModelFilter<DeviceHostModel>
{
    public int? DeviceId { get; set; }

    public int? HostId { get; set; }

    public int? Id { get; set; }

    public ModelFilterPagination Pagination { get; set; }
}
