// Stand-in for the HDMI time display device's configuration contract: the server finds or registers a device by its unique id.
using System.Threading;
using System.Threading.Tasks;

namespace HDMIDevice
{
    public enum DeviceFindResult
    {
        AlreadyAttached
    }

    public class DeviceConfigurationResult
    {
        public int Id { get; set; }

        public string UniqueId { get; set; }

        public bool IsEnabled { get; set; }

        public DeviceFindResult Result { get; set; }
    }

    public interface IDeviceConfigurationService
    {
        Task<DeviceConfigurationResult> GetDeviceAsync(string uniqueDeviceId, CancellationToken ct = default);
    }
}
