/*
 * Handles host lifecycle and activity updates: logging host messages, reporting availability
 * through the context's Instant check, marking a host online or offline, and stamping user
 * activity on a session. The connect and disconnect methods look the host up by id and throw when
 * it is missing. Disconnecting also marks each endpoint and device of that host disconnected and
 * adds a data change entry, and all of it is saved in one SaveChangesAsync call that carries the
 * event source.
 */
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Gizmo.Server;
using Gizmo.Server.Exceptions;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Microsoft.EntityFrameworkCore;

namespace ServerService
{
    public partial class Service
    {
        #region Host API

        #region System

        public async new Task LogHostAsync(string message, LogSeverity severity, int deviceId)
        {
            await Task.Run(() =>
            {
                // The device id goes into the log tag, so device 7 is logged under "Host:7".
                EventLoggerService.LogInfo(message, ActionTarget.HostService, severity, "Host:" + deviceId);
            });
        }

        public async Task<bool> PingServerAsync()
        {
            using var cx = GetDbNonProxyContext();
            return await cx.Instant().IsAvailableAsync();
        }

        public async Task HostConnecting(int hostId)
        {
            using var cx = GetDbNonProxyContext();
            var host = await cx.Hosts.FirstOrDefaultAsync(x => x.Id == hostId);

            if (host == null) throw new Exception("Host not found");

            // Connecting sets both the connection status and the host state, which leaves the host
            // ready for use.
            host.Status = SharedLib.HostConnectionStatus.Online;
            host.State = SharedLib.HostState.Ready;

            await cx.SaveChangesAsync();
        }

        public async Task HostDisconnecting(int hostId, int eventSource)
        {
            using var cx = GetDbNonProxyContext();
            var host = await cx.Hosts.FirstOrDefaultAsync(x => x.Id == hostId);
            if (host == null) throw new Exception("Host not found");

            host.Status = SharedLib.HostConnectionStatus.Offline;

            var endpoints = await cx.HostEndpoints.Where(x => x.HostId == hostId).ToListAsync();
            endpoints.ForEach(x => x.State = SharedLib.EndpointState.Disconnected);
            IList<HostDeviceEntity> devices = await cx.HostDevices.Where(x => x.HostId == hostId).ToListAsync();
            foreach (HostDeviceEntity device in devices)
            {
                device.Status = SharedLib.DeviceStatus.Disconnected;
                device.State = SharedLib.DeviceState.Disconnected;
                // Each device's event counter is advanced through IncrementEventCounter, the same
                // way the session counter is in UpdateUserActivityTimeStampAsync.
                device.EventCounter = SharedLib.NotifyEventArgs<SharedLib.EventName>.IncrementEventCounter(device.EventCounter);
            }
            // just log ...
            await cx.DataChangeEvents.AddAsync(new DataChangeLogEntity
            {
                EntityId = 1,
                EntityType = typeof(HostDeviceEntity).FullName,
                Message = $"HostDevice activated [ID: {1} : Host: [ID: {hostId}]",
                User = null,
                UserId = null,
                EventName = DataChangeEvent.HostDeviceActivated,
                CreatedTime = DateTime.Now,
                EventSource = eventSource,
            });

            // The event source passed to the save is the same value stored on the log entry above.
            await cx.SaveChangesAsync(eventSource);
        }

        #endregion

        public async Task UpdateUserActivityTimeStampAsync(int userSessionId, DateTime value)
        {
            using var cx = GetDbNonProxyContext();
            var session = await cx.Sessions.FirstOrDefaultAsync(x => x.Id == userSessionId);
            // LastUserActivity and EventCounter are marked modified explicitly, so the save is
            // sure to write these two columns.
            session.LastUserActivity = value;
            session.EventCounter = SharedLib.NotifyEventArgs<SharedLib.EventName>.IncrementEventCounter(session.EventCounter);
            cx.Entry(session).Property(e => e.LastUserActivity).IsModified = true;
            cx.Entry(session).Property(e => e.EventCounter).IsModified = true;

            await cx.SaveChangesAsync();
        }

        #endregion
    }
}
