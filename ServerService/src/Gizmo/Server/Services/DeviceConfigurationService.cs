/*
 * Looks up an HDMI device record by its unique id and, when none exists, creates one that is
 * enabled, returning its database id, unique id and enabled flag. A non-proxy database context is
 * obtained from the service provider on each call and disposed when the call ends, so no tracked
 * entities carry over between calls.
 */
using System;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;

namespace Gizmo.Server.Services;

[Register(typeof(HDMIDevice.IDeviceConfigurationService))]
public sealed class DeviceConfigurationService : HDMIDevice.IDeviceConfigurationService
{
    public DeviceConfigurationService(ILogger<DeviceConfigurationService> logger, IServiceProvider serviceProvider)
    {
        Logger = logger;
        ServiceProvider = serviceProvider;
    }

    private ILogger<DeviceConfigurationService> Logger { get; }
    private IServiceProvider ServiceProvider { get; }

    public async Task<HDMIDevice.DeviceConfigurationResult> GetDeviceAsync(string uniqueDeviceId, CancellationToken ct = default)
    {
        var gizmoDbContextProvider = ServiceProvider.GetRequiredService<IGizmoDbContextProvider>();
        using var db = gizmoDbContextProvider.GetDbNonProxyContext() as DbContext;

        var set = db.Set<DeviceHdmi>();
        // Only Id and IsEnabled are projected. SingleOrDefaultAsync yields null when no row
        // matches, and throws when more than one row shares the unique id.
        var device = await set.Where(device => device.UniqueId == uniqueDeviceId).Select(device => new { device.Id, device.IsEnabled }).SingleOrDefaultAsync(ct);

        if (device != null)
        {
            Logger.LogTrace("Found device with uniqueId device id {uniqueId}.", uniqueDeviceId);

            return new HDMIDevice.DeviceConfigurationResult
            {
                Id = device.Id,
                UniqueId = uniqueDeviceId,
                IsEnabled = device.IsEnabled,
                Result = HDMIDevice.DeviceFindResult.AlreadyAttached
            };
        }

        var hdmiDevice = new DeviceHdmi
        {
            UniqueId = uniqueDeviceId,
            IsEnabled = true
        };

        set.Add(hdmiDevice);
        // The new record's Id is read only after this save, so any key the database generates is
        // included in the result.
        await db.SaveChangesAsync(ct);

        return new HDMIDevice.DeviceConfigurationResult
        {
            Id = hdmiDevice.Id,
            UniqueId = uniqueDeviceId,
            IsEnabled = hdmiDevice.IsEnabled,
            Result = HDMIDevice.DeviceFindResult.AlreadyAttached
        };
    }
}
