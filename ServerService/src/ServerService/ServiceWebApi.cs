/*
 * Joins hosts and devices by one-time tokens and serves per-host queries and updates.
 * HansdshakeByToken accepts a host that has not started and has no endpoint of the given device
 * type; it adds a connected endpoint and swaps the one-time token for a connection token.
 * CompleteHandshake then maps a pending device of that host, issues a device token and writes the
 * identifiers to the default configuration file. The remaining methods read credit info, bump a
 * device's restart counter, set an endpoint's state, log client app events and store crash dumps.
 */
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using System.Data;
using Microsoft.EntityFrameworkCore;
using static Gizmo.DAL.Contexts.DefaultDbContext;

namespace ServerService
{
    public partial class Service
    {
        #region Host API

        // join host by onetime token
        public async Task<string> HansdshakeByToken(string token, Gizmo.DeviceType deviceType)
        {
            string hostConnectionToken = null;

            using (var cx = GetDbNonProxyContext())
            {
                var host = await cx.Hosts.FirstOrDefaultAsync(x => x.OneTimeToken == token);

                if (host == null)
                    throw new Exception($"Host Not Found.");
                // Only a host in state None can join, so a host that has already completed this
                // step is refused.
                if (host.State != SharedLib.HostState.None)
                    throw new Exception($"Host state is invalid: [{host.State}]");

                var endpoint = await cx.HostEndpoints.FirstOrDefaultAsync(x => x.DeviceType == deviceType
                                                                && x.HostId == host.Id);

                // Each host may have at most one endpoint per device type.
                if (endpoint != null)
                    throw new Exception("Endpoint with same device type is already is registered.");

                endpoint = new HostEndpointEntity
                {
                    DeviceType = deviceType,
                    Host = host,
                    ConnectTime = DateTime.Now,
                    State = SharedLib.EndpointState.Connected,
                    LastHeartbeat = DateTime.Now,
                };

                host.State = SharedLib.HostState.Ready;
                hostConnectionToken = Guid.NewGuid().ToString();
                host.Token = hostConnectionToken;
                // Clearing the one-time token means the same token finds no host on a later call.
                host.OneTimeToken = null;

                host.ActiveSessionId = null;
                host.ActiveSessionStartTime = null;

                cx.Endpoints.Add(endpoint);

                await cx.SaveChangesAsync();

            }
            return hostConnectionToken;
        }

        public async Task<string> CompleteHandshake(string hostToken, string token)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var device = await cx.HostDevices.FirstOrDefaultAsync(x => x.OneTimeToken == token);
                if (device == null)
                    throw new Exception($"Host device not found.");

                // The host must match both the device's HostId and the caller's host token, so a
                // device token from another host is refused.
                var host = await cx.Hosts.FirstOrDefaultAsync(x => x.Id == device.HostId && x.Token == hostToken);
                if (host == null)
                    throw new Exception($"Host not found.");

                if (device.State != SharedLib.DeviceState.PendingMapping)

                    throw new Exception($"Host device state is invalid: [{device.State}]");

                // A device leaves PendingMapping only once; its one-time token is cleared and
                // replaced by a new device token.
                device.State = SharedLib.DeviceState.UnMaped;

                device.OneTimeToken = null;
                device.Token = Guid.NewGuid().ToString();
                var connectionToken = device.Token;

                // continue host connecting if it waits.
                if (host.State == SharedLib.HostState.DeviceMapping)
                    host.State = SharedLib.HostState.Ready;

                // The database is saved before the configuration file is written, so a failed save
                // leaves the file unchanged.
                await cx.SaveChangesAsync();

                // The new device token is stored under FIELD_HOST_GUID, while the one-time token
                // and device GUID fields are written empty.
                ApplicationConfiguration.SetConfiguration(CreateConfigFilePath(Helpers.DefaultConfigFile), new Dictionary<string, string>()
                {
                    { FIELD_HOST_ONE_TIME_TOKEN, string.Empty },
                    { FIELD_HOST_GUID, connectionToken },
                    { FIELD_HOST_DEVICE_GUID, string.Empty },
                    { FIELD_HOST_ID, device.HostId.ToString() },
                    { FIELD_HOST_DEVICE_ID, device.Id.ToString() },
                    { FIELD_TYPE, ((int)device.Type).ToString() }
                });
                return connectionToken;
            }

        }

        public async Task<UserCreditInfo> GetUserCreditInfo(int userId)
        {
            using var cx = GetDbNonProxyContext();
            // A missing user throws. For an existing user with no credit row, the lookup below may
            // yield null, and that value goes through the UserCreditInfo conversion.
            if (!cx.Users.Any(x => x.Id == userId))
                throw new Exception("UserId param is invalid.");

            return (UserCreditInfo)(await cx.Credits.FirstOrDefaultAsync(x => x.UserId == userId));
        }

        public async Task<int> IncrementHostDeviceClientServiceRestartCounterAsync(int deviceId)
        {
            using var cx = GetDbNonProxyContext();

            // The serializable transaction holds the read and the increment of the counter
            // together, and the value returned is the one that was saved.
            using var dbTransaction = cx.Database.BeginTransaction(IsolationLevel.Serializable);

            var device = await cx.HostDevices.FirstOrDefaultAsync(x => x.Id == deviceId);
            if (device == null)
                throw new Exception("Device not found");

            device.ClientServiceRestartCounter++;
            await cx.SaveChangesAsync();

            dbTransaction.Commit();

            return device.ClientServiceRestartCounter;

        }
        public async Task<SharedLib.EndpointState> SetHostEndpointState(SharedLib.EndpointState state, int id)
        {
            using var cx = GetDbNonProxyContext();
            // All endpoints are loaded and searched in memory for the id.
            var endpoints = await cx.HostEndpoints.ToListAsync();
            var endpoint = endpoints.FirstOrDefault(x => x.Id == id);
            if (endpoint == null)
                throw new Exception("Endpoint not found.");

            var prevState = endpoint.State;
            endpoint.State = state;
            // DisconnectTime is stamped with the current time whatever the new state is, and the
            // state before the change is returned.
            endpoint.DisconnectTime = DateTime.Now;
            await cx.SaveChangesAsync();
            return prevState;
        }
        public async Task LogClientAppAsync(string message, LogSeverity severity, ClientApp.Helpers.LogEventType eventType)
        {
            await Task.Run(() =>
            {
                static string GetTagFromEventType(LogEventType eventType)
                {
                    // Unlisted event types fall back to the "Info" tag.
                    return eventType switch
                    {
                        LogEventType.Crash => "Crash",
                        LogEventType.Start => "Start",
                        LogEventType.ConfigurationFileError => "Start Failed: invalid configuration file",
                        LogEventType.WebSocketClientError => "Start Failed: websocket client error",
                        LogEventType.Exit => "Exit",
                        LogEventType.Info => "Info",
                        _ => "Info"
                    };
                }

                EventLoggerService.LogInfo(message, ActionTarget.ClientApp, severity, GetTagFromEventType(eventType));
            });
        }

        public async Task SendCrashDumpFileAsync(byte[] dumpFileData, string userName, string hostname, string osVersion, string dumpFileName)
        {
            await Task.Run(() =>
            {
                string filePath = CreateAppLogPath(ApplicationConfiguration.GetValue(ApplicationConfiguration.FIELD_CLIENT_DUMP_FILE_PATH));
                var dirInfo = new System.IO.DirectoryInfo(filePath);
                if (!dirInfo.Exists)
                    dirInfo.Create();

                var fileName = $"DUMP_{DateTime.Now:yyyy_MM_dd-HH_mm_ss}_{hostname}_{dumpFileName}.dmp";
                // Every invalid file name character and both directory separators become
                // underscores, so a host name like "PC/1" turns into "PC_1" and the name stays a
                // single path segment under the dump directory.
                foreach (var invalidChar in System.IO.Path.GetInvalidFileNameChars())
                    fileName = fileName.Replace(invalidChar, '_');
                fileName = fileName.Replace(System.IO.Path.DirectorySeparatorChar, '_').Replace(System.IO.Path.AltDirectorySeparatorChar, '_');

                filePath = System.IO.Path.Combine(filePath, fileName);
                // WriteAllBytes replaces any existing file of the same name.
                System.IO.File.WriteAllBytes(filePath, dumpFileData);
            });
        }
        #endregion
    }
}
