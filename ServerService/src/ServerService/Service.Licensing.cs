/*
 * Manages the service's connected clients and managers, mirrors server-side folders onto client
 * machines, broadcasts the server address on the local network, and obtains and refreshes
 * subscription access tokens. Client connections live in a plain dictionary that is read and
 * written under HOST_OP_LOCK; manager connections live in a concurrent dictionary that is read
 * without locking. Host lookups join host properties to the dispatcher pool by dispatcher id, so a
 * host resolves to a dispatcher and from there to its connection. Token requests are serialized by
 * TOKEN_OPERATION_LOCK. Each outcome records the credentials that were tried under
 * INVALID_CREDENTIALS_LOCK, and a settings change compares against that record to decide whether
 * to verify the subscription again.
 */
using Customers;
using Gizmo.Server.Exceptions;
using Gizmo.DAL.Entities;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using SharedLib;
using SharedLib.Dispatcher;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace ServerService
{
    public partial class Service
    {
        #region Web events connection

        /// <summary>
        /// Timer callback for creating web events connection if needed
        /// </summary>
        private async void OnWebEventConnectionTimerCallBack(object state)
        {
            // An async void callback has no caller that can observe its exceptions, so an
            // unhandled one would escape to the timer thread; every failure is caught and traced
            // here instead.
            try
            {
                await TryCreateWebEventConnectionAsync().ConfigureAwait(false);
            }
            catch (Exception exc)
            {
                TraceException(exc);
            }
        }

        /// <summary>
        /// Called when web event connection is closed
        /// </summary>
        private async Task OnWebEventsConnectionClosed(Exception? arg)
        {
            // Exit if stopping host service
            if (IsShuttingDown)
                return;
            try
            {
                // Random.Next excludes its upper bound, so the wait is 1000 to 9999 ms, which
                // spreads reconnection attempts over time rather than retrying the moment the
                // connection drops.
                int wait = new Random().Next(1000, 10000);
                await Task.Delay(wait).ConfigureAwait(false);
                await TryCreateWebEventConnectionAsync().ConfigureAwait(false);
            }
            catch (Exception exc)
            {
                TraceException(exc);
            }
        }

        /// <summary>
        /// Called when subscription changes
        /// </summary>
        private async Task OnSubscriptionChageEvent(CancellationToken ct = default)
        {
            try
            {
                // Failures are traced rather than rethrown, so whoever raises the subscription
                // change event never receives an exception from verification.
                await VerifySubscriptionAsync(ct).ConfigureAwait(false);
            }
            catch (Exception exc)
            {
                TraceException(exc);
            }
        }

        #endregion Web events connection

        #region Client/Manager connections

        /// <summary>
        /// Client connections
        /// </summary>
        private Dictionary<NetLib.IConnection, ClientDispatcher> ClientConnections
        {
            get
            {
                // The field is checked once without the lock so that reads after creation skip
                // locking, and checked again inside the lock so that two threads arriving together
                // create only one dictionary.
                if (clientConnections == null)
                {
                    lock (HOST_OP_LOCK)
                    {
                        if (clientConnections == null)
                        {
                            clientConnections = new Dictionary<NetLib.IConnection, ClientDispatcher>();
                        }
                    }
                }
                return clientConnections;
            }
        }

        /// <summary>
        /// Manager connections
        /// </summary>
        private ConcurrentDictionary<NetLib.IConnection, ManagerDispatcher> ManagerConnections
        {
            get
            {
                // Same lazy creation as the client dictionary. Once created, this concurrent
                // dictionary is read by the methods below without taking HOST_OP_LOCK.
                if (managerConnections == null)
                {
                    lock (HOST_OP_LOCK)
                    {
                        if (managerConnections == null)
                        {
                            managerConnections = new ConcurrentDictionary<NetLib.IConnection, ManagerDispatcher>();
                        }
                    }
                }
                return managerConnections;
            }
        }

        /// <summary>
        /// Number of client connections
        /// </summary>
        public int ClientCount
        {
            // Reads Count without taking HOST_OP_LOCK, so the value is a momentary figure that
            // connects and disconnects can change at once.
            get { return ClientConnections.Count; }
        }

        /// <summary>
        /// Number of manager connections
        /// </summary>
        public int ManagerCount
        {
            get { return ManagerConnections.Count; }
        }

        /// <summary>
        /// Validate file system directories
        /// </summary>
        /// <param name="dispatcher"></param>
        /// <exception cref="T:System.ArgumentNullException"></exception>
        private void ValidateFileSystem(ClientDispatcher dispatcher)
        {
            // The dispatcher is checked before any remote directory object is built from it,
            // because every create and sync below travels through it to the client.
            dispatcher.ThrowIfInvalidDispatcher();

            // Every destination below is built from this client data path with CombineWindows, so
            // the paths stay in Windows form whatever OS the server runs on.
            string dataPath = Configuration.Client.General.DataPath;

            string pluginsPath = BelvaZo.Core.cyPath.CombineWindows(dataPath, "Plugins");
            string skinsPath = BelvaZo.Core.cyPath.CombineWindows(dataPath, "Skins");

            // DeleteExtra makes ValidateFolder remove entries on the client that are absent from
            // the source. The other flags choose which file attributes are compared and
            // transferred.
            BelvaZo.FileInfoLevel infoLevel = BelvaZo.FileInfoLevel.Name | BelvaZo.FileInfoLevel.Exists | BelvaZo.FileInfoLevel.Timestamps | BelvaZo.FileInfoLevel.Length | BelvaZo.FileInfoLevel.Attributes | BelvaZo.FileInfoLevel.FullName | BelvaZo.FileInfoLevel.DeleteExtra;
            BelvaZo.Core.cyRemoteDirectoryInfo remoteDirectory;


            // Ensure data path exists
            remoteDirectory = new BelvaZo.Core.cyRemoteDirectoryInfo(dataPath, dispatcher, true);
            // The data path is created before its Skins, Plugins, Cache and Modules subfolders, so
            // each later check looks for a folder whose parent already exists.
            if (!remoteDirectory.Exists)
            {
                remoteDirectory.Create();
            }

            // Ensure Skins path exists
            remoteDirectory = new BelvaZo.Core.cyRemoteDirectoryInfo(BelvaZo.Core.cyPath.CombineWindows(dataPath, "Skins"), dispatcher, true);
            if (!remoteDirectory.Exists)
            {
                remoteDirectory.Create();
            }

            // Ensure plugins path exists
            remoteDirectory = new BelvaZo.Core.cyRemoteDirectoryInfo(BelvaZo.Core.cyPath.CombineWindows(dataPath, "Plugins"), dispatcher, true);
            if (!remoteDirectory.Exists)
            {
                remoteDirectory.Create();
            }

            // Ensure Cache path exists
            remoteDirectory = new BelvaZo.Core.cyRemoteDirectoryInfo(BelvaZo.Core.cyPath.CombineWindows(dataPath, "Cache"), dispatcher, true);
            if (!remoteDirectory.Exists)
            {
                remoteDirectory.Create();
            }

            // Ensure Modules path exists
            remoteDirectory = new BelvaZo.Core.cyRemoteDirectoryInfo(BelvaZo.Core.cyPath.CombineWindows(dataPath, "Modules"), dispatcher, true);
            if (!remoteDirectory.Exists)
            {
                remoteDirectory.Create();
            }

            // Verify skins source folder with skins destination folder
            BelvaZo.Core.cyDirectoryInfo srcDir = new BelvaZo.Core.cyDirectoryInfo(SETTINGS_SKINS_FOLDER_PATH, true);
            // Mirroring runs only when the server-side source folder exists. With no source, the
            // destination folder is left as created above and nothing in it is deleted.
            if (srcDir.Exists)
            {
                ValidateFolder(srcDir.FullName, skinsPath, dispatcher, infoLevel);
            }

            // Verify plugins source folder with plugins destination folder
            srcDir = new BelvaZo.Core.cyDirectoryInfo(SETTINGS_PLUGINS_FOLDER_PATH, true);
            if (srcDir.Exists)
            {
                ValidateFolder(srcDir.FullName, pluginsPath, dispatcher, infoLevel);
            }


        }

        /// <summary>
        /// Ensures that destination path is the same as source path
        /// </summary>
        /// <param name="sourcePath">Source file system path</param>
        /// <param name="destinationPath">Destination file system path</param>
        /// <param name="dispatcher">Dispatcher that is attached to remote client</param>
        /// <param name="infoLevel">Information level to use for transfering items</param>
        private void ValidateFolder(string sourcePath, string destinationPath, SharedLib.Dispatcher.IMessageDispatcher dispatcher, BelvaZo.FileInfoLevel infoLevel)
        {
            // Blank or whitespace paths are rejected with ArgumentNullException, so a
            // whitespace-only path is treated the same as null.
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                throw new ArgumentNullException(nameof(sourcePath));
            }

            if (string.IsNullOrWhiteSpace(destinationPath))
            {
                throw new ArgumentNullException(nameof(destinationPath));
            }

            dispatcher.ThrowIfInvalidDispatcher();

            BelvaZo.Core.cyDirectoryInfo srcDirectory = new BelvaZo.Core.cyDirectoryInfo(sourcePath, true);
            if (srcDirectory.Exists)
            {
                // The structure describes the local source tree with the requested info level.
                // Destination tells the diff which client folder the relative paths are compared
                // against.
                BelvaZo.Core.cyStructure str = new BelvaZo.Core.cyStructure(srcDirectory)
                {
                    InfoLevel = infoLevel,
                    Destination = destinationPath
                };

                try
                {
                    str.Get();
                    // On a non-Windows server, relative paths are converted to Windows form so
                    // they match the Windows-style destination paths built with CombineWindows
                    // below.
                    if (!BelvaZo.Core.OsHelper.IsUnderWindows)
                    {
                        str.ConvertToWindowsRelativePaths();
                    }
                }
                catch (Exception exc)
                {
                    // Collection and path conversion failures are wrapped with the source folder
                    // in the message, with the original exception kept as the inner exception.
                    throw new Exception(string.Format("Could not collect contents of source folder {0}", srcDirectory), exc);
                }

                // Get difference list
                BelvaZo.Core.cyDiffList<int, BelvaZo.FileInfoLevel> list = BelvaZo.Core.cyDirectory.GetDiffList(str.ToByteArray(), dispatcher);
                // The serialized structure goes to the client through the dispatcher, and the list
                // returned describes what differs. When it is not empty, only the differing subset
                // is rebuilt, so unchanged files are not transferred again.
                if (!list.IsEmpty)
                {
                    BelvaZo.Core.cyStructure strDif = str.FromDiffList(list);
                    foreach (BelvaZo.Core.IcyFileSystemInfo directory in strDif.GetDirectories())
                    {
                        string directoryPath = BelvaZo.Core.cyPath.CombineWindows(destinationPath, directory.RelativePath);
                        BelvaZo.Core.cyRemoteDirectoryInfo remoteDirectory = new BelvaZo.Core.cyRemoteDirectoryInfo(directoryPath, dispatcher, true);
                        if (!remoteDirectory.Exists)
                        {
                            remoteDirectory.Create();
                        }
                    }

                    foreach (BelvaZo.Core.IcyFileInfo file in strDif.GetFiles())
                    {
                        string objDestPath = BelvaZo.Core.cyPath.CombineWindows(destinationPath, file.RelativePath);
                        BelvaZo.Core.cyRemoteFileInfo objremoteItem = new BelvaZo.Core.cyRemoteFileInfo(objDestPath, dispatcher, true);
                        // A failed file sync is logged and the loop moves on, so one bad file does
                        // not stop the remaining files from being mirrored.
                        try
                        {
                            BelvaZo.Core.cyFile.SyncFile(file, objremoteItem, infoLevel);
                        }
                        catch (Exception exc)
                        {
                            LogAddError(string.Format("Could not sync {0} file entry with destination {1} entry", file, objremoteItem), exc, LogCategories.File);
                        }
                    }
                }

                // This deletion pass sits outside the IsEmpty check, so extras reported by the
                // client are removed even when nothing needs copying.
                if (infoLevel.HasFlag(BelvaZo.FileInfoLevel.DeleteExtra))
                {
                    foreach (BelvaZo.Core.IcyFileSystemInfo item in list.Extras)
                    {
                        try
                        {
                            // Files are deleted singly, while directories are removed with the
                            // recursive flag set to true, taking their contents with them. Each
                            // failure is logged and the loop continues with the next extra entry.
                            if (item.IsFile)
                            {
                                BelvaZo.Core.cyFile.Delete(item.FullName, dispatcher);
                            }
                            else
                            {
                                BelvaZo.Core.cyDirectory.RemoveDirectory(item.FullName, true, dispatcher);
                            }
                        }
                        catch (Exception exc)
                        {
                            LogAddError($"Could not delete an extra entry {item.FullName} while mirroring {destinationPath}.", exc, LogCategories.File);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Attach connection statistics to connection
        /// </summary>
        /// <param name="connection">Connection to use to count bytes</param>
        public void AttachConnectionStats(NetLib.IConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            // Detaching first means a repeated attach does not add a second pair of handlers, so
            // bytes sent and received are not counted twice for one connection.
            DetachConnectionStats(connection);
            connection.Sending += OnConnectionSending;
            connection.Receiving += OnConnectionReceiving;
        }

        /// <summary>
        /// Detach connection statistics to connection
        /// </summary>
        /// <param name="connection">Connection to use to count bytes</param>
        public void DetachConnectionStats(NetLib.IConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            connection.Sending -= OnConnectionSending;
            connection.Receiving -= OnConnectionReceiving;
        }

        /// <summary>
        /// Starts periodic server address broadcast
        /// </summary>
        private void StartPing()
        {
            // Removing the handler before adding it keeps exactly one subscription even when
            // StartPing is called again after StopPing.
            ConnectionTimer.Elapsed -= OnPingTimerElapsed;
            ConnectionTimer.Elapsed += OnPingTimerElapsed;
            // The interval is in milliseconds, so the server address is broadcast every 3 seconds
            // while the timer runs.
            ConnectionTimer.Interval = 3000;
            ConnectionTimer.Enabled = true;
            ConnectionTimer.Start();
        }

        private void OnPingTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Called from the timer, so a broadcast can still be running when the next tick
            // arrives; BroadcastServerAddress skips such overlapping calls.
            BroadcastServerAddress();
        }

        /// <summary>
        /// Stops periodic server address broadcast
        /// </summary>
        private void StopPing()
        {
            // Stopping the timer only ends future ticks. The handler stays subscribed, so
            // StartPing re-enables the same subscription.
            ConnectionTimer.Enabled = false;
            ConnectionTimer.Stop();
        }

        /// <summary>
        /// Broadcasts server connection settings to clients on all operational interfaces
        /// </summary>
        public void BroadcastServerAddress()
        {
            // When another broadcast holds the lock, this call returns at once instead of waiting,
            // so overlapping timer ticks never queue up. The return comes before the try, so Exit
            // in the finally block only runs after the lock was actually taken.
            if (!Monitor.TryEnter(SERVER_DISCOVERY_BROADCAST_LOCK))
                return;

            try
            {
                SharedLib.Configuration.ConnectionSettings settings = new SharedLib.Configuration.ConnectionSettings()
                {
                    IpAddress = NetworkConfiguration.BindIpAddress,
                    ServerPort = NetworkConfiguration.BindPort,
                    Hostname = Environment.MachineName
                };

                // The settings are serialized once, and the same bytes go out on every interface.
                // Their length is added to the sent-byte counter once per successful send.
                byte[] data = TransformLib.Transformation.Serialize(settings);
                int length = data.Length;

                // Only IPv4 addresses of Ethernet interfaces that are up are used. An empty result
                // sends nothing and leaves the counter unchanged.
                foreach (IPAddress address in NetLib.NetTool.GetOperationalAddresses(NetworkInterfaceType.Ethernet, OperationalStatus.Up, AddressFamily.InterNetwork))
                {
                    try
                    {
                        using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                        {
                            // Sending to a broadcast address over UDP requires the Broadcast
                            // socket option. Without it, SendTo to such an address is refused.
                            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                            IPEndPoint localEndPoint = new IPEndPoint(address, 0);
                            // Binding to the interface address with port 0 lets the OS choose a
                            // free local port and makes the datagram leave from that interface.
                            // This is why a separate socket is created for each address.
                            socket.Bind(localEndPoint);
                            socket.SendTo(data, DEFAULT_CLIENT_DISCOVERY_IP_ENDPOINT);
                            // Interlocked keeps the shared sent-byte counter consistent with other
                            // threads that also update it.
                            Interlocked.Add(ref datatx, length);
                        }
                    }
                    catch (Exception exc)
                    {
                        // A failure on one interface is logged as a warning and the loop goes on,
                        // so the other interfaces still receive the broadcast.
                        Logger.LogWarning(exc, "Could not broadcast client connection settings to specified ip address.");
                    }
                }
            }
            catch (Exception exc)
            {
                // Reached for failures outside the per-interface loop body, such as serialization
                // or enumerating the interfaces.
                LogAddError("Could not broadcast client connection settings.", exc, LogCategories.Network);
            }
            finally
            {
                Monitor.Exit(SERVER_DISCOVERY_BROADCAST_LOCK);
            }
        }

        /// <summary>
        /// Checks if current license allows new connections
        /// </summary>
        private bool IsConnectionAllowed()
        {
            // The property is read once into a local, so every check below works on the same
            // license object even if the property is replaced meanwhile.
            var license = this.License;
            if (license == null)
            {
                return false;
            }

            if (license.HardwareIdStatus != SubscriptionHardwareIdStatus.Authorized)
            {
                return false;
            }

            // A paid license that has not expired locally or on the server admits connections
            // while the client count is below TotalCount + 3; for example, with TotalCount 10, the
            // 12th existing connection still passes (13 > 12), but at 13 connections it fails. A
            // license whose local and server trials are both unexpired passes without any count
            // limit.
            return (!license.IsLocalExpired && !license.IsServerExpired && license.TotalCount + 3 > ClientConnections.Count) ||
                (!license.IsLocalTrialExpired && !license.IsServerTrialExpired);
        }

        /// <summary>
        /// Gets host computer attached to dispatcher
        /// </summary>
        public HostComputer HostComputerGet(SharedLib.Dispatcher.IMessageDispatcher dispatcher)
        {
            dispatcher.ThrowDispatcherNull();
            // Casting to int? makes SingleOrDefault return null rather than 0 when no host has
            // this dispatcher id. More than one matching host makes SingleOrDefault throw.
            int? hostId = HostGetWherePropertyEquals(HostPropertyType.DispatcherId, dispatcher.Id).Select(id => (int?)id).SingleOrDefault();
            if (!hostId.HasValue)
            {
                return null;
            }
            return this.HostGet<HostComputer>(hostId.Value);
        }

        /// <summary>
        /// Tries to get host computer attached to dispatcher
        /// </summary>
        public bool HostComputerTryGet(SharedLib.Dispatcher.IMessageDispatcher dispatcher, out HostComputer hostComputer)
        {
            hostComputer = null;
            // This lookup works like HostComputerGet but reports a missing host through the bool
            // result, with hostComputer set to null, rather than through a null return.
            int? hostId = HostGetWherePropertyEquals(HostPropertyType.DispatcherId, dispatcher.Id).Select(id => (int?)id).SingleOrDefault();
            if (!hostId.HasValue)
            {
                return false;
            }
            hostComputer = this.HostGet<HostComputer>(hostId.Value);
            return true;
        }

        /// <summary>
        /// Gets host computer id attached to dispatcher
        /// </summary>
        public int? HostComputerIdGet(SharedLib.Dispatcher.IMessageDispatcher dispatcher)
        {
            dispatcher.ThrowDispatcherNull();
            // Returns null when no host carries this dispatcher id, and throws when more than one
            // does, because of SingleOrDefault.
            return HostGetWherePropertyEquals(HostPropertyType.DispatcherId, dispatcher.Id).Select(id => (int?)id).SingleOrDefault();
        }

        /// <summary>
        /// Gets client dispatcher of the specified host
        /// </summary>
        public ClientDispatcher HostGetDispatcher(int hostId)
        {
            MessageDispatcherBase dispatcher = null;
            // The host property read and the pool lookup happen under HOST_OP_LOCK, so the
            // dispatcher id cannot be reassigned between reading it and resolving it.
            lock (HOST_OP_LOCK)
            {
                int? dispatcherId = this.HostGetProperty<int?>(hostId, HostPropertyType.DispatcherId);
                if (dispatcherId.HasValue)
                {
                    DispatcherPool.TryGet(dispatcherId.Value, ref dispatcher);
                }
            }
            // The as cast yields null both when no dispatcher was found and when the pooled
            // dispatcher is not a ClientDispatcher.
            return dispatcher as ClientDispatcher;
        }

        /// <summary>
        /// Gets client dispatcher of the specified host
        /// </summary>
        public ClientDispatcher HostDispatcherGet(int hostId, bool throwOnInvalidDispatcher = true)
        {
            // HostGetDispatcher may return null. With throwOnInvalidDispatcher set to false, that
            // null or an invalid dispatcher reaches the caller as is.
            ClientDispatcher dispatcher = HostGetDispatcher(hostId);
            if (throwOnInvalidDispatcher)
            {
                dispatcher.ThrowIfInvalidDispatcher();
            }
            return dispatcher;
        }

        /// <summary>
        /// Gets client dispatcher of the specified connection
        /// </summary>
        public ClientDispatcher HostGetDispatcher(NetLib.IConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("Connection", "Connection may not be null");
            }

            ClientDispatcher dispatcher = null;
            // The client dictionary is not a concurrent collection, so reads take HOST_OP_LOCK
            // like the code that changes it.
            lock (HOST_OP_LOCK)
            {
                // A connection that is not registered leaves dispatcher null, and that null is
                // returned.
                ClientConnections.TryGetValue(connection, out dispatcher);
            }
            return dispatcher;
        }

        /// <summary>
        /// Gets connection of the specified host
        /// </summary>
        public NetLib.IConnection HostGetConnection(int hostId)
        {
            // A host without a dispatcher id, or whose dispatcher is no longer pooled, yields null
            // rather than an exception.
            MessageDispatcherBase dispatcher = HostGetDispatcher(hostId);
            if (dispatcher == null)
            {
                return null;
            }
            return dispatcher.Connection;
        }

        /// <summary>
        /// Gets client connections
        /// </summary>
        public IEnumerable<NetLib.IConnection> ConnectionsGetClient()
        {
            lock (HOST_OP_LOCK)
            {
                // ToList runs inside the lock and returns a copy, so callers can enumerate it
                // after the lock is released while connections come and go.
                return ClientConnections.Keys.ToList();
            }
        }

        /// <summary>
        /// Gets valid client dispatchers
        /// </summary>
        public IEnumerable<ClientDispatcher> DispatcherGetConnectedClient()
        {
            lock (HOST_OP_LOCK)
            {
                // Only dispatchers whose IsValid is true at the moment of the copy are returned.
                // Later changes to validity do not affect the list.
                return ClientConnections.Values.Where(x => x.IsValid).ToList();
            }
        }

        /// <summary>
        /// Gets manager connections
        /// </summary>
        public IEnumerable<NetLib.IConnection> GetManagerConnections()
        {
            // The concurrent dictionary permits enumeration while it is being changed, so the key
            // copy is taken without HOST_OP_LOCK.
            return ManagerConnections.Keys.ToList();
        }

        /// <summary>
        /// Tries to get manager dispatcher of the specified connection
        /// </summary>
        public bool TryManagerDispatcherGet(NetLib.IConnection connection, out ManagerDispatcher dispatcher)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            // A null connection is rejected above because ConcurrentDictionary throws on null
            // keys. An unknown connection returns false with dispatcher set to null.
            return ManagerConnections.TryGetValue(connection, out dispatcher);
        }

        /// <summary>
        /// Gets valid manager dispatchers
        /// </summary>
        public IEnumerable<ManagerDispatcher> ManagerDispatcherConnectedGet()
        {
            // Returns a copy holding only the manager dispatchers that were valid when it was
            // taken.
            return ManagerConnections.Values.Where(x => x.IsValid).ToList();
        }

        #endregion Client/Manager connections

        #region Subscription data

        /// <summary>
        /// Get authorization for the specified hardware ID.
        /// </summary>
        /// <param name="accessToken">Customer token</param>
        /// <param name="hardwareId">Hardware Id</param>
        /// <returns></returns>
        /// <exception cref="T:System.Net.Http.HttpRequestException">The request failed due to an underlying issue such as network connectivity, DNS failure, server certificate validation or timeout.</exception>
        /// <exception cref="SubscriptionAuthException"></exception>
        public async Task<byte[]> AuthorizeHardwareIdAsync(string accessToken, string hardwareId, CancellationToken ct = default)
        {
            using HttpClient client = new ();

            // Add authorization header
            client.DefaultRequestHeaders.Accept.Clear();
            // The customer access token goes in a bearer Authorization header on this per-call
            // client, so it applies only to this request.
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);

            // Send request
            Uri url = new (new Uri(AUTH_URL_BASE), $"Subscription/Authorize?hardwareId={hardwareId}");

            using HttpResponseMessage responseMessage = await client.GetAsync(url, ct).ConfigureAwait(false);

            // Read response
            if (responseMessage.IsSuccessStatusCode)
            {
                // The whole success body is copied into memory and returned as raw bytes. Any
                // interpretation of those bytes is left to the caller.
                byte[] buffer = null;
                using (Stream rs = await responseMessage.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                using (MemoryStream ms = new ())
                {
                    rs.CopyTo(ms);
                    buffer = ms.ToArray();
                }

                return buffer;
            }

            // Customer token is invalid or expired
            if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
            {
                // A 401 carrying a Token-Expired header maps to InvalidToken; any other 401 maps
                // to Unathorized. The caller can use this split to get a new token or to report
                // the credentials.
                if (responseMessage.Headers.Contains("Token-Expired"))
                {
                    throw new SubscriptionAuthException(SubscriptionAuthCode.InvalidToken);
                }

                throw new SubscriptionAuthException(SubscriptionAuthCode.Unathorized);
            }

            // Hardware Id is not valid
            if (responseMessage.StatusCode == HttpStatusCode.UnprocessableEntity)
            {
                // The server answers 422 Unprocessable Entity for a hardware id it rejects.
                throw new SubscriptionAuthException(SubscriptionAuthCode.InvalidHardwareId);
            }

            // Request was not well formed
            if (responseMessage.StatusCode == HttpStatusCode.BadRequest)
            {
                string responseStr = await responseMessage.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // A 400 body is parsed as a LicenseAuthResult, and three of its codes map to
                // matching SubscriptionAuthException codes.
                LicenseAuthResult? res = JsonConvert.DeserializeObject<LicenseAuthResult>(responseStr);

                if (res != null)
                {
                    switch (res.Result)
                    {
                        case LicenseAuthCodes.AccountDisabled:
                            throw new SubscriptionAuthException(SubscriptionAuthCode.AccountDisabled);

                        case LicenseAuthCodes.SubscriptionExpired:
                            throw new SubscriptionAuthException(SubscriptionAuthCode.SubscriptionExpired);
                        case LicenseAuthCodes.DisabledSubscription:
                            throw new SubscriptionAuthException(SubscriptionAuthCode.DisabledSubscription);
                    }
                }

                // Reached when the 400 body did not deserialize or its result code is not one of
                // the three mapped above.
                throw new SubscriptionAuthException(SubscriptionAuthCode.Failure);
            }

            // Any status not handled above becomes a plain Exception naming the status code rather
            // than a SubscriptionAuthException.
            throw new Exception($"Authorization failure: {responseMessage.StatusCode}");
        }

        /// <summary>
        /// Get customer access token
        /// </summary>
        /// <param name="forceNew">True to get new token</param>
        /// <returns>Task with <see cref="AccessToken"/> as result</returns>
        /// <exception cref="TokenException">Token error</exception>
        private async Task<AccessToken> CustomerTokenGetAsync(bool forceNew, CancellationToken ct = default)
        {
            string baseUrl = AUTH_URL_BASE;

            // This check sits before the try block, so a missing base URL surfaces as
            // ArgumentNullException and is not wrapped as a TokenException.
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                throw new ArgumentNullException(nameof(baseUrl));
            }

            AccessToken? localToken = null; ;

            // The semaphore allows one token operation at a time, so concurrent callers do not
            // refresh or rewrite the cached token file together. The finally block releases it on
            // every path, including the early return of a still-valid token.
            await TOKEN_OPERATION_LOCK.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // With forceNew, the cached file is skipped and the token is fetched with the
                // configured credentials. An unreadable file, bad JSON or an empty token leaves
                // localToken null and also leads to a fresh token.
                if (!forceNew && File.Exists(CUSTOMER_TOKEN_PATH))
                {
                    try
                    {
                        using (StreamReader reader = File.OpenText(CUSTOMER_TOKEN_PATH))
                        {
                            string content = await reader.ReadToEndAsync().ConfigureAwait(false);
                            localToken = JsonConvert.DeserializeObject<AccessToken>(content);
                            if (string.IsNullOrWhiteSpace(localToken.Token))
                                localToken = null;
                        }
                    }
                    catch (Exception)
                    {
                        localToken = null;
                    }
                }

                using HttpClient client = new ();

                if (localToken != null)
                {
                    try
                    {
                        JwtSecurityTokenHandler handler = new ();

                        var jwtToken = handler.ReadJwtToken(localToken.Token);
                        // A cached token whose name claim differs from the configured username,
                        // ignoring case, is discarded. This stops a token issued for a previous
                        // account from being reused after the username changes.
                        if (!jwtToken.Payload.TryGetValue("name", out object value) || !value.ToString().Equals(Configuration?.Global?.Subscription?.SubscriptionUsername, StringComparison.OrdinalIgnoreCase))
                        {
                            localToken = null;
                        }
                        else if (jwtToken.ValidTo >= DateTime.UtcNow)
                        {
                            // A token valid until 10:00 UTC is returned as is at 09:59 UTC and
                            // refreshed at 10:01. When returned here, the file and the
                            // invalid-credentials record are not touched.
                            return localToken;
                        }
                        else
                        {
                            // The expired token and its refresh token are both URL-encoded into
                            // the refresh request's query string.
                            string currentToken = localToken.Token;
                            string currentRefreshToken = localToken.RefreshToken;
                            Uri url = new (new (baseUrl), 
                                "account/refreshtoken" +
                                "?token=" + System.Web.HttpUtility.UrlEncode(currentToken) +
                                "&refreshtoken=" + System.Web.HttpUtility.UrlEncode(currentRefreshToken));

                            using HttpResponseMessage responseMessage = await client.GetAsync(url, ct).ConfigureAwait(false);

                            // Only a 200 response is taken as the refreshed token. Any other
                            // status deletes the cache file, so the next call does not try to
                            // refresh it again.
                            if (responseMessage.StatusCode == HttpStatusCode.OK)
                            {
                                string responseStr = await responseMessage.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                                localToken = JsonConvert.DeserializeObject<AccessToken>(responseStr);
                            }
                            else
                            {
                                localToken = null;
                                File.Delete(CUSTOMER_TOKEN_PATH);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure while parsing, checking or refreshing the cached token drops
                        // it, falling back to the configured credentials below.
                        localToken = null;
                    }
                }


                if (localToken == null)
                {
                    string? user = Configuration?.Global?.Subscription?.SubscriptionUsername;
                    string? pass = Configuration?.Global?.Subscription?.SubscriptionPassword;
                    // New credentials are requested only when both username and password are
                    // configured. Otherwise localToken stays null and NoToken is thrown below.
                    if (!string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(pass))
                    {
                        localToken = await CustomerTokenGetNewAsync(user, pass, client, ct).ConfigureAwait(false);
                    }
                }

                if (localToken == null)
                {
                    throw new TokenException(TokenErrorCodes.NoToken);
                }

                // Every token obtained here by refresh or by credentials is written back to the
                // cache file as indented JSON, so the next call can reuse it.
                string json = JsonConvert.SerializeObject(localToken, new JsonSerializerSettings() { Formatting = Formatting.Indented });
                File.WriteAllText(CUSTOMER_TOKEN_PATH, json);

                // On success, the invalid-credentials flag is cleared and the credentials used are
                // recorded. OnServiceSettingsChange compares the settings against this record.
                await INVALID_CREDENTIALS_LOCK.WaitAsync(ct).ConfigureAwait(false);
                invalidCredentials = false;
                lastUsedUserName = Configuration?.Global?.Subscription?.SubscriptionUsername;
                lastUsedPassword = Configuration?.Global?.Subscription?.SubscriptionPassword;
                INVALID_CREDENTIALS_LOCK.Release();
            }
            catch (TokenException ex)
            {
                // Only an Unauthorized failure marks the credentials as invalid and records which
                // ones were used. Every TokenException is then rethrown unchanged.
                if (ex.Code == TokenErrorCodes.Unauthorized)
                {
                    await INVALID_CREDENTIALS_LOCK.WaitAsync(ct).ConfigureAwait(false);
                    invalidCredentials = true;
                    lastUsedUserName = Configuration?.Global?.Subscription?.SubscriptionUsername;
                    lastUsedPassword = Configuration?.Global?.Subscription?.SubscriptionPassword;

                    INVALID_CREDENTIALS_LOCK.Release();
                }

                throw;
            }
            catch (Exception exc)
            {
                // Any other failure, including a failed cache file write, is reported as a
                // TokenException with NetworkError and the original exception kept as inner.
                throw new TokenException(TokenErrorCodes.NetworkError, exc);
            }

            // Release operation lock on all paths
            finally
            {
                TOKEN_OPERATION_LOCK.Release();
            }

            // Reached only after a token was obtained and saved. Every failure path before this
            // point has already thrown.
            return localToken;
        }

        /// <summary>
        /// Exchanges the configured username and password for a new token. The shared HttpClient
        /// comes from CustomerTokenGetAsync, which also handles caching and recording the outcome.
        /// </summary>
        private async Task<AccessToken> CustomerTokenGetNewAsync(string username, string password, HttpClient client, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentNullException(nameof(username));
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                throw new ArgumentNullException(nameof(password));
            }

            if (client == null)
            {
                throw new ArgumentNullException(nameof(client));
            }

            try
            {
                Uri url = new (new Uri(AUTH_URL_BASE), "account/token?username=" + System.Web.HttpUtility.UrlEncode(username) + "&password=" + System.Web.HttpUtility.UrlEncode(password));
                using HttpResponseMessage responseMessage = await client.GetAsync(url, ct).ConfigureAwait(false);

                // 401 maps to Unauthorized, which the caller treats as wrong credentials, and 400
                // maps to Error. Any other non-success status makes EnsureSuccessStatusCode throw,
                // which is wrapped as NetworkError below.
                if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new TokenException(TokenErrorCodes.Unauthorized);
                }
                else if (responseMessage.StatusCode == HttpStatusCode.BadRequest)
                {
                    throw new TokenException(TokenErrorCodes.Error);
                }

                responseMessage.EnsureSuccessStatusCode();

                string responseStr = await responseMessage.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                AccessToken? localToken = JsonConvert.DeserializeObject<AccessToken>(responseStr);

                return localToken;
            }
            catch (TokenException)
            {
                // TokenException is rethrown as is, so the specific codes set above are not
                // replaced by the NetworkError wrapping in the general handler.
                throw;
            }
            catch (Exception exc)
            {
                throw new TokenException(TokenErrorCodes.NetworkError, exc);
            }
        }

        /// <summary>
        /// Settings changes trigger a subscription check only when the configured credentials
        /// differ from those last used. An unchanged save does not repeat a request that last
        /// failed as unauthorized.
        /// </summary>
        private async void OnServiceSettingsChange(object sender, SettingsChangedEventArgs e)
        {
            bool reloadSubscription = false;
            await INVALID_CREDENTIALS_LOCK.WaitAsync().ConfigureAwait(false);
            // The username compares without regard to case and the password with exact match. For
            // example, changing only the username's case does not count as a change.
            if (!string.Equals(lastUsedUserName, Configuration?.Global?.Subscription?.SubscriptionUsername, StringComparison.OrdinalIgnoreCase) ||
                lastUsedPassword != Configuration?.Global?.Subscription?.SubscriptionPassword)
            {
                invalidCredentials = false;
                reloadSubscription = true;
            }

            INVALID_CREDENTIALS_LOCK.Release();

            // Verification runs after the semaphore is released, so any token request it makes can
            // take INVALID_CREDENTIALS_LOCK again without waiting on this handler.
            if (reloadSubscription)
            {
                await VerifySubscriptionAsync().ConfigureAwait(false);
            }
        }

        #endregion Subscription data
    }
}
