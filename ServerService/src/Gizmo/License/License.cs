using Newtonsoft.Json;

using ServerService;

using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Gizmo.License
{
    /// <summary>
    /// The server's licence: what the licence server granted this machine. A new instance grants nothing.
    /// </summary>
    [Serializable]
    public class License
    {
        public SubscriptionHardwareIdStatus HardwareIdStatus { get; set; }

        /// <summary>
        /// Hardware id the licence was issued for.
        /// </summary>
        public string HardwareId { get; set; }

        /// <summary>
        /// Number of client hosts licensed.
        /// </summary>
        public int TotalCount { get; set; }

        public DateTime? ExpirationDate { get; set; }

        public DateTime? TrialExpirationDate { get; set; }

        /// <summary>
        /// The licence server found the licence expired.
        /// </summary>
        public bool IsServerExpired { get; set; } = true;

        /// <summary>
        /// The licence server found the trial expired.
        /// </summary>
        public bool IsServerTrialExpired { get; set; } = true;

        public bool IsLocalExpired => ExpirationDate == null || ExpirationDate.Value < DateTime.UtcNow;

        public bool IsLocalTrialExpired => TrialExpirationDate == null || TrialExpirationDate.Value < DateTime.UtcNow;

        public static License Unauthorized() => new License() { HardwareIdStatus = SubscriptionHardwareIdStatus.Unauthorized };

        public static License InvalidHardwareId() => new License() { HardwareIdStatus = SubscriptionHardwareIdStatus.InvalidHardwareId };

        public static License InvalidSubscriptionData() => new License() { HardwareIdStatus = SubscriptionHardwareIdStatus.InvalidSubscriptionData };

        /// <summary>
        /// A licence from a payload (JSON) whose 256-byte signature has been cut off.
        /// </summary>
        public static License FromV2(byte[] data, bool loadedFromDisk)
        {
            return JsonConvert.DeserializeObject<License>(Encoding.UTF8.GetString(data))
                ?? throw new InvalidDataException("License data is empty.");
        }

        /// <summary>
        /// A licence from a buffer that still ends with its 128-byte signature.
        /// </summary>
        public static License FromV1(byte[] data, bool loadedFromDisk)
        {
            if (data == null || data.Length < 128)
                throw new InvalidDataException("License data is too short.");

            return FromV2(data.Take(data.Length - 128).ToArray(), loadedFromDisk);
        }

        /// <summary>
        /// Throws unless the licence was issued for this machine.
        /// </summary>
        public void Validate(bool loadedFromDisk)
        {
            if (!string.Equals(HardwareId, GetHardwareID(), StringComparison.OrdinalIgnoreCase))
            {
                HardwareIdStatus = SubscriptionHardwareIdStatus.InvalidHardwareId;
                throw new InvalidDataException("License was issued for another hardware id.");
            }
        }

        /// <summary>
        /// Id of this machine: a hash of its name and the hardware addresses of its network interfaces.
        /// </summary>
        public string GetHardwareID()
        {
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(networkInterface => networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(networkInterface => networkInterface.GetPhysicalAddress().ToString())
                .Where(address => !string.IsNullOrEmpty(address))
                .OrderBy(address => address, StringComparer.Ordinal);

            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + string.Join("|", addresses)));
            return Convert.ToHexString(hash, 0, 16);
        }

        /// <summary>
        /// A copy of the licence for the manager.
        /// </summary>
        public License GetInfo() => (License)MemberwiseClone();

        /// <summary>
        /// The same copy, for the manager's second licence request.
        /// </summary>
        public License GetV2Info() => GetInfo();
    }
}
