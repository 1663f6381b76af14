using BitMiracle.LibTiff.Classic;
using Gizmo.Server.Models;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SharedLib;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data;
using System.Windows.Documents;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Net.NetworkInformation;
using Gizmo.DAL.Entities;
using Gizmo.DAL.Contexts;
using Gizmo.DAL;
using Serilog.Events;
using Microsoft.AspNetCore.SignalR.Client;
using System.Threading.Tasks;
using System.Security.Principal;
using System.Transactions;
using MessagePack;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using System.Text.Json;
using System.Net.Http;
using UsageProductContract = Gizmo.DAL.Entities.UsageProductContract;
using Microsoft.EntityFrameworkCore;

namespace ServerService
{
    [Export(typeof(IGizmoService))]
    [Export(typeof(IHostService))]
    [Export(typeof(ILicenseManagmentService))]
    [Export(typeof(IConfigurableService))]
    [Export(typeof(IUserService))]
    [Export(typeof(IGizmoServiceLog))]

    [Export(typeof(IDBRepository))]
    [Export]
    [Export(typeof(IGizmoDbContextProvider))]
    [Export(typeof(IGizmoDbContextProviderConcrete))]
    public partial class Service :
        IApplicationExecutablesRepository,
        IProductsRepository,
        IHostedService,
        IGizmoService,
        IHostService,
        IGizmoServiceLog,
        ILicenseManagmentService,
        IConfigurableService,
        IUserService,
        IGizmoDbContextProvider,
        IReportsService,
        IBackupService,
        ISettingsService,
        IDBRepository,
        IGizmoDbContextProviderConcrete,
        IEventSource,
        IClientEventMessageProcessorService,
        IDatabaseLogService,
        IDatabaseTransactionsService
    {

        public async Task<List<DeviceWithHosts>> GetDevicesWithHosts()
        {
            // The context is disposed when the method returns, so both queries must finish before
            // returning.
            using (var context = GetDbNonProxyContext())
            {
                // Only device-host links whose device is a DeviceHdmi are read, and the projection
                // keeps just the ids and UniqueId, so later steps never touch tracked entities.
                var hosts = await context.DevicesHosts.Where(a => a.Device is DeviceHdmi)
                    .Select(a => new
                    {
                        DeviceId = a.DeviceId,
                        UniqueId = (a.Device as DeviceHdmi).UniqueId,
                        HostId = a.HostId
                    }).ToListAsync();

                var hostIds = hosts.Select(a => a.HostId).ToList();
                // Grouping on both DeviceId and UniqueId gives one entry per device. For example,
                // rows (D1,H1), (D1,H2), (D2,H1) become D1 with hosts [H1,H2] and D2 with [H1].
                var res = hosts.GroupBy(a => new { a.DeviceId, a.UniqueId }).Select(group => new DeviceWithHosts
                {
                    DeviceId = group.Key.DeviceId,
                    UniqueDeviceId = group.Key.UniqueId,
                    Hosts = group.Select(a => a.HostId).ToList()
                }).ToList();


                // Only sessions whose state has the STARTED flag count, and only on hosts linked
                // to an HDMI device. hostIds may repeat a host when it is attached to several
                // devices, which only lengthens the Contains list.
                var users = await context.Sessions.Where(a => hostIds.Contains(a.HostId) && a.State.HasFlag(SessionState.STARTED))
                    .Select(a => new
                    {
                        HostId = a.HostId,
                        UserId = a.UserId
                    }).ToListAsync();

                foreach (var item in res)
                {
                    // A user appears once per started session on any of the device's hosts, so the
                    // same user can be listed more than once. A device whose hosts have no started
                    // session gets an empty list, never null.
                    item.Users = users.Where(a => item.Hosts.Contains(a.HostId)).Select(a => a.UserId).ToList();
                }

                // When no HDMI device has a host, the result is an empty list.
                return res;
            }
        }

    }
}
