using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace NetLib
{
    public static class NetTool
    {
        private const int WAKE_ON_LAN_PORT = 9;

        /// <summary>
        /// Gets the network interfaces of the type and status that hold the address.
        /// </summary>
        public static List<NetworkInterface> GetInterfaceByIp(IPAddress address, OperationalStatus status, NetworkInterfaceType interfaceType)
        {
            if (address == null)
                throw new ArgumentNullException(nameof(address));

            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == status && nic.NetworkInterfaceType == interfaceType)
                .Where(nic => nic.GetIPProperties().UnicastAddresses.Any(ua => ua.Address.Equals(address)))
                .ToList();
        }

        /// <summary>
        /// Gets the unicast addresses of the family held by interfaces of the type and status.
        /// </summary>
        public static IEnumerable<IPAddress> GetOperationalAddresses(NetworkInterfaceType interfaceType, OperationalStatus status, AddressFamily addressFamily)
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == status && nic.NetworkInterfaceType == interfaceType)
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .Select(ua => ua.Address)
                .Where(a => a.AddressFamily == addressFamily)
                .ToList();
        }

        /// <summary>
        /// Broadcasts a wake-on-lan magic packet (6 x 0xFF followed by the MAC address 16 times) for the MAC address.
        /// </summary>
        /// <param name="macAddress">MAC address, its bytes written as hex digits with or without ':' or '-' between them.</param>
        /// <returns>True when the whole packet was sent.</returns>
        public static bool Wake(string macAddress)
        {
            if (string.IsNullOrWhiteSpace(macAddress))
                throw new ArgumentNullException(nameof(macAddress));

            var hex = new string(macAddress.Where(Uri.IsHexDigit).ToArray());
            if (hex.Length != 12)
                throw new ArgumentException("Invalid MAC address.", nameof(macAddress));

            var mac = Enumerable.Range(0, 6).Select(i => byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber)).ToArray();

            var packet = new byte[6 + 16 * 6];
            for (int i = 0; i < 6; i++)
                packet[i] = 0xFF;
            for (int i = 0; i < 16; i++)
                Buffer.BlockCopy(mac, 0, packet, 6 + i * 6, 6);

            using (var client = new UdpClient())
            {
                client.EnableBroadcast = true;
                return client.Send(packet, packet.Length, new IPEndPoint(IPAddress.Broadcast, WAKE_ON_LAN_PORT)) == packet.Length;
            }
        }
    }
}
