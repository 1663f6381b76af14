/*
 * Reads the links between HDMI devices and hosts from the database and shapes them into
 * DeviceWithHosts models, each carrying a device's id, its unique id, its host ids and the ids of
 * users whose sessions on those hosts have the AccountLoggedIn flag. Both methods follow the same
 * path: one query projects device-host rows, the rows are grouped in memory by device, and a
 * second query against Sessions attaches user ids. Each method opens and disposes its own
 * non-proxy context, so neither shares state with the other.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Models;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Core;
using SharedLib;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;

namespace ServerService
{
    /// <summary>
    /// Implementation of user service
    /// </summary>
    public partial class Service :  IApplicationExecutablesRepository, IProductsRepository, Microsoft.Extensions.Hosting.IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource , IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    { 
        /// <summary>
        /// Returning devices with its hosts
        /// </summary>
        public async Task<Gizmo.Server.Models.DeviceWithHosts?> GetDeviceWithHosts(int hostId)
        {
            // The context is disposed when the method returns, so both queries must finish inside
            // this block.
            using (var context = this.GetDbNonProxyContext())
            {
                // Returns every host link of any HDMI device attached to hostId, not just the row
                // for hostId itself. For example, device 5 linked to hosts 3 and 4 yields two rows
                // for a call with hostId 3.
                var answer = await context.DevicesHosts
                    .Where(a => a.Device is DeviceHdmi && a.Device.Hosts.Any(b => b.HostId == hostId))
                    .AsQueryable()
                    .Select(a => new { a.DeviceId, Device = (a.Device as DeviceHdmi).UniqueId, a.HostId })
                    .ToListAsync();

                // Collects the host ids of all matched devices, so the session query below can
                // cover each of them.
                var hostIds = answer.Select(a => a.HostId).ToList();

                // Grouping by device id and unique id gives one model per device, and only the
                // first group is kept. No matching rows produce null.
                var deviceWithHosts = answer
                    .GroupBy(a => new { deviceId = a.DeviceId, uniqueId = a.Device })
                    .Select(group => new Gizmo.Server.Models.DeviceWithHosts()
                    {
                        DeviceId = group.Key.deviceId,
                        UniqueDeviceId = group.Key.uniqueId,
                        Hosts = group.Select(a => a.HostId).ToList()
                    })
                    .FirstOrDefault();

                // there's no hdmi device with such hostId
                if (deviceWithHosts is not null)
                {
                    //// retrieving users
                    var usersIds = await context.Sessions
                        .Where(a => hostIds.Contains(a.HostId) && a.State.HasFlag(SessionState.AccountLoggedIn))
                        .AsQueryable()
                        .Select(a => new { a.HostId, a.UserId })
                        .ToListAsync();

                    // Users are narrowed to sessions on the requested host only. In the example
                    // above, users logged in on host 4 are left out.
                    deviceWithHosts.Users = usersIds.Where(a => a.HostId == hostId).Select(a => a.UserId).ToList();
                }

                // Returns null when no HDMI device is linked to hostId.
                return deviceWithHosts;
            }
        }

        /// <summary>
        /// gets all the devices grouped by hdmi device with hosts
        /// </summary>
        public async Task<List<Gizmo.Server.Models.DeviceWithHosts>?> GetDevicesWithHosts()
        {
            using (var context = this.GetDbNonProxyContext())
            {
                // Keeps HDMI devices that have at least one link with a nonzero host id, and
                // projects every link row of those devices.
                var answer = await context.DevicesHosts
                    .Where(a => a.Device is DeviceHdmi && a.Device.Hosts.Any(b => b.HostId != 0))
                    .AsQueryable()
                    .Select(a => new { a.DeviceId, Device = (a.Device as DeviceHdmi).UniqueId, a.HostId })
                    .ToListAsync();

                var deviceWithHosts = answer
                    .GroupBy(a => new { deviceId = a.DeviceId, uniqueId = a.Device })
                    .Select(group => new Gizmo.Server.Models.DeviceWithHosts()
                    {
                        DeviceId = group.Key.deviceId,
                        UniqueDeviceId = group.Key.uniqueId,
                        Hosts = group.Select(a => a.HostId).ToList()
                    })
                    .ToList();

                if (deviceWithHosts != null)
                {
                    //// retrieving users
                    var usersIds = answer.Select(a => a.HostId).ToList();
                    // A single query loads logged-in sessions for every host seen in the rows
                    // above, rather than one query per device.
                    var hostsWithUsers = await context.Sessions
                        .Where(a => usersIds.Contains(a.HostId) && a.State.HasFlag(SessionState.AccountLoggedIn))
                        .AsQueryable()
                        .Select(a => new { a.HostId, a.UserId })
                        .ToListAsync();

                    for (var i = 0; i < deviceWithHosts.Count; i++)
                    {
                        var device = deviceWithHosts[i];
                        var hostsIds = device.Hosts;
                        // Unlike the single-device method, a device's users come from sessions on
                        // any of its hosts. Device 5 with hosts 3 and 4 gets users from both.
                        device.Users = hostsWithUsers.Where(a => hostsIds.Contains(a.HostId)).Select(a => a.UserId).ToList();
                    }
                }

                // An empty list is returned when no device matches.
                return deviceWithHosts;
            }
        }

    }
}
