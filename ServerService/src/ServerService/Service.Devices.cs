using Gizmo.DAL.Entities;
using Microsoft.EntityFrameworkCore;
using SharedLib;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ServerService
{
    public partial class Service
    {
        /// <summary>
        /// Time (in bill cycles) the HDMI device may stay on: the most any member logged in at its hosts has,
        /// -1 when one of them has no limit, 0 with none. An unknown device throws EntityNotFoundException.
        /// </summary>
        public async Task<int> DeviceGetTotalTimeAsync(string uniqueDeviceId, CancellationToken ct = default)
        {
            using (var context = GetDbNonProxyContext())
            {
                var hostIds = await context.DevicesHosts
                    .Where(a => a.Device is DeviceHdmi && (a.Device as DeviceHdmi).UniqueId == uniqueDeviceId)
                    .Select(a => a.HostId)
                    .ToListAsync(ct);

                if (hostIds.Count == 0 && !await context.Set<DeviceHdmi>().AnyAsync(a => a.UniqueId == uniqueDeviceId, ct))
                    ThrowEntityNotfound<DeviceHdmi>(uniqueDeviceId);

                var userIds = await context.Sessions
                    .Where(a => hostIds.Contains(a.HostId) && a.State.HasFlag(SessionState.AccountLoggedIn))
                    .Select(a => a.UserId)
                    .Distinct()
                    .ToListAsync(ct);

                int totalTime = 0;
                foreach (var userId in userIds)
                {
                    var balance = UserBalanceGet(userId);
                    if (!balance.AvailableCreditedTime.HasValue)
                        return -1;

                    totalTime = Math.Max(totalTime, (int)(((double)balance.AvailableCreditedTime.Value) / BILL_CYCLE_SECONDS));
                }

                return totalTime;
            }
        }
    }
}
