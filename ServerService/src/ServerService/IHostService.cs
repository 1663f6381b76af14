/*
 * Host lookup by name or id, listing hosts as HRHost rows, and messaging a host's monitoring.
 */
using ServerService.DTO;
using System.Collections.Generic;

namespace ServerService
{
    public partial interface IHostService
    {
        bool HostIsExists(string hostName);

        bool HostIsExists(int hostId);

        IEnumerable<HRHost> GetHosts();

        void HostSendMessageToMonitoring(int hostId, string message);
    }
}
