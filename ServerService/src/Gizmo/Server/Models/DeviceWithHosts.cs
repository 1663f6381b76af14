/*
 * Groups a device's numeric and unique identifiers with lists of related host and user ids.
 */
namespace Gizmo.Server.Models;

public sealed class DeviceWithHosts
{
    public int DeviceId { get; set; }
    public string UniqueDeviceId { get; set; }
    public List<int> Hosts { get; set; }
    public List<int> Users { get; set; }
}
