/*
 * Accepts and initializes manager and client WebSocket connections, starts and stops the service's
 * socket listeners, and pushes host state changes out to connected clients. A client connection is
 * registered first, then the host is matched or created by MAC address under HOST_OP_LOCK, its
 * properties are stored, the client is optionally sent an update, and finally it receives its
 * number, state, settings and profiles before the receive loop is awaited. Listener startup and
 * shutdown are serialized through netInitLock, and IsNetworkInitialized records the outcome. The
 * network address and availability handlers use that flag to decide whether to initialize or
 * deinitialize. The device calls persist host flags and then notify the client's dispatcher when
 * the host is connected.
 */
using CommandLine;
using CommandLine.Text;
using CoreLib;
using BelvaZo.Security;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NetLib;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Configuration;
using SharedLib.Dispatcher;
using SharedLib.Dispatcher.Exceptions;
using SharedLib.Management;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Configuration;
using MySqlConnector;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ServerService
{
    public partial class Service :
        IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService,
        IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Runs for the whole life of a manager WebSocket and returns only when ReceiveAsync
        /// completes, throws or is cancelled. Cancellation ends it quietly, and any other failure
        /// is logged in the Network category instead of being rethrown to the caller.
        /// </summary>
        public async Task AddManagerWebSocketConnection(HttpContext httpContext, WebSocket webSocket, CancellationToken cancellationToken = default)
        {
            try
            {
                Logger.LogTrace("Manager web socket connection from {ipAddress}.", httpContext.Connection.RemoteIpAddress);

                var connection = new ServerWebSocketConnection(webSocket)
                {
                    TraceHandledExceptions = false,
                    RaiseHandledExceptions = true,
                };

                var dispatcher = new ManagerDispatcher(connection);

                // If the connection is already a key, the existing dispatcher is kept in the
                // dictionary and only a trace message is written. Setup then continues with the
                // new dispatcher anyway.
                if (!ManagerConnections.TryAdd(connection, dispatcher))
                {
                    if (TraceEnabled)
                    {
                        TraceMessage("Manager connection is already present connection dictionary.");
                    }
                }

                // Event handlers are attached before receiving starts, so disconnects and
                // exceptions during the first read reach the service's handlers.
                connection.EndpointDisconnected += OnManagerDisconnected;
                connection.Exception += OnManagerConnectionException;
                connection.Sending += OnConnectionSending;
                connection.Receiving += OnConnectionReceiving;

                // Operator authentication requests on this dispatcher are answered by
                // OperatorAuthenticate.
                dispatcher.AuthHandler = OperatorAuthenticate;
                dispatcher.DispatcherException += OnManagerDispatcherException;
                // A failure to add to the read-only access list is traced and ignored, so it does
                // not stop the connection from being served.
                try
                {
                    ManagerReadOnlyAccessList.Add(dispatcher);
                }
                catch (Exception e)
                {
                    TraceException(e);
                }

                // Awaiting here keeps the handler running for as long as the receive operation
                // lasts.
                await connection.ReceiveAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception e)
            {
                LogAddError("Manager connection handler exeception.", e, LogCategories.Network);
            }
        }

        /// <summary>
        /// Handles a client from accept through initialization and then awaits its receive loop.
        /// Any failure other than cancellation is logged, and the connection is then shut down. If
        /// a client update is sent during setup, the method returns early and initialization is
        /// skipped.
        /// </summary>
        public async Task AddClientWebSocketConnection(HttpContext httpContext, WebSocket webSocket, CancellationToken cancellationToken = default)
        {
            var clientEndpoint = httpContext.Connection;
            // The endpoint is built before any try block and is reused both as the host's address
            // property and in the failure log message.
            var connectionEndpoint = new System.Net.IPEndPoint(clientEndpoint.RemoteIpAddress, clientEndpoint.RemotePort);
            Logger.LogInformation("Client connection from {endpoint}", connectionEndpoint);

            var connection = new ServerWebSocketConnection(webSocket)
            {
                TraceHandledExceptions = false,
                RaiseHandledExceptions = true,
            };

            var dispatcher = new ClientDispatcher(connection);
            try
            {
                try
                {
                    // The connection limit is checked before anything is registered, so a rejected
                    // client never appears in the lists. The exception is handled by the
                    // MaximumConnectionsException catch below.
                    if (!IsConnectionAllowed())
                    {
                        throw new Gizmo.Server.Exceptions.MaximumConnectionsException(Service.Messages.LICENSE_MAXIMUM_CONNECTIONS_REACHED);
                    }

                    // Registration and event subscription are done as a unit. If any step throws,
                    // the catch undoes whatever already succeeded and rethrows, so a partly
                    // registered connection is not left behind.
                    try
                    {
                        ClientReadOnlyAccessList.Add(dispatcher);

                        // ClientConnections is only changed under HOST_OP_LOCK, the same lock that
                        // guards host lookup and property setting below.
                        lock (HOST_OP_LOCK)
                        {
                            ClientConnections.Add(connection, dispatcher);
                        }

                        AttachConnectionStats(connection);
                        connection.EndpointDisconnected += OnClientDisconnected;
                        connection.Exception += OnClientConnectionException;
                        dispatcher.DispatcherException += OnClientDispatcherException;
                    }
                    catch
                    {
                        // Each removal is guarded by a Contains check because the failure may have
                        // happened before that item was added.
                        if (ClientReadOnlyAccessList.Contains(dispatcher))
                        {
                            ClientReadOnlyAccessList.Remove(dispatcher);
                        }

                        lock (HOST_OP_LOCK)
                        {
                            if (ClientConnections.ContainsKey(connection))
                            {
                                ClientConnections.Remove(connection);
                            }
                        }

                        DetachConnectionStats(connection);
                        connection.EndpointDisconnected -= OnClientDisconnected;
                        connection.Exception -= OnClientConnectionException;
                        dispatcher.DispatcherException -= OnClientDispatcherException;
                        throw;
                    }

                    // Receiving is started but not awaited until the end, so the initialization
                    // calls below run while the connection is already reading.
                    var receiveTask = connection.ReceiveAsync(cancellationToken);

                    // Start client initialization, overrides all client specific settings
                    dispatcher.SetProtocolVersion(1);

                    var ipEndpoint = connectionEndpoint.Address.ToString();
                    var macAddress = dispatcher.GetMacAddress();
                    var hostname = dispatcher.GetSystemName();
                    // This stays false when the client throws OperationNotSupportedException for
                    // GetMaintenanceState. That exception is only traced, and setup continues.
                    var updateState = false;

                    try
                    {
                        updateState = dispatcher.GetMaintenanceState();
                    }
                    catch (OperationNotSupportedException nse)
                    {
                        TraceException(nse);
                    }
                    var moduleInfo = dispatcher.GetModuleInfo();
                    var osInfo = dispatcher.GetOsInfo();
                    var security = dispatcher.GetSecurityState();

                    // Collected here so all initial properties are set with one HostSetProperty
                    // call and the same dictionary is passed with the Connected event.
                    var initProperties = new Dictionary<HostPropertyType, object>();

                    HostComputer hostComputer;
                    // Lookup, creation, undelete, cleanup of the old dispatcher and property
                    // setting all happen under one lock, so two connections reporting the same MAC
                    // cannot both create a host.
                    lock (HOST_OP_LOCK)
                    {
                        hostComputer = HostComputerGetByMAC(macAddress);

                        if (hostComputer is null)
                        {
                            // When only registered hosts are allowed, an unknown MAC ends the
                            // connection through the general catch, which logs the failure and
                            // shuts the connection down.
                            if (NetworkConfiguration.RegisteredOnly)
                            {
                                throw new Exception(Messages.HOST_UNREGISTERED_HOST_NOT_ALLOWED);
                            }

                            // A new host takes the client's reported hostname for both Hostname
                            // and Name and gets the next free number from HostGetNextNumber.
                            hostComputer = new HostComputer { MACAddress = macAddress, Hostname = hostname, Name = hostname, Number = HostGetNextNumber() };
                            HostAdd(hostComputer);
                        }
                        else
                        {
                            // When hostnames are not restored, the stored hostname follows
                            // whatever the client reports. When they are restored, the stored
                            // value is kept and later pushed to the client by Rename.
                            if (!NetworkConfiguration.RestoreHostnames)
                            {
                                hostComputer.Hostname = hostname;
                                HostUpdate(hostComputer, false);
                            }

                            // A soft-deleted host that connects again is undeleted, removed from
                            // its group and renumbered. A failure here is logged, but the
                            // connection continues.
                            if (hostComputer.IsDeleted)
                            {
                                try
                                {
                                    using (var ctx = GetDbNonProxyContext())
                                    {
                                        hostComputer.IsDeleted = false;
                                        hostComputer.HostGroupId = null;
                                        // Takes the highest number in the table plus one. For
                                        // example, numbers 1, 2 and 5 give 6, and an empty table
                                        // gives DefaultIfEmpty(0) plus one, which is 1.
                                        hostComputer.Number = ctx.HostComputers.Select(host => host.Number).DefaultIfEmpty(0).Max() + 1;
                                        // The entity is attached, and only these three properties
                                        // are marked modified, so SaveChanges writes just those
                                        // columns rather than the whole row.
                                        ctx.HostComputers.Attach(hostComputer);
                                        ctx.Entry(hostComputer).Property(host => host.Number).IsModified = true;
                                        ctx.Entry(hostComputer).Property(host => host.HostGroupId).IsModified = true;
                                        ctx.Entry(hostComputer).Property(host => host.IsDeleted).IsModified = true;
                                        ctx.SaveChanges();
                                    }

                                    RaiseHostEvent(new HostIdEventArgs(hostComputer.Id, HostEventType.HostUndeleted));
                                }
                                catch (Exception e)
                                {
                                    LogAddError($"Could not undeleted connecting host {hostComputer.Name}.", e, LogCategories.Host);
                                }
                            }
                        }

                        // connected host dispatcher cleanup
                        var existingHostDispatcher = HostGetDispatcher(hostComputer.Id);
                        // A dispatcher still registered for this host id, such as one from an
                        // earlier connection of the same machine, has its connection shut down and
                        // closed. Errors from that step are only traced.
                        if (existingHostDispatcher is not null)
                        {
                            try
                            {
                                existingHostDispatcher.Connection.ShutDown();
                                existingHostDispatcher.Connection.Close();
                            }
                            catch (Exception e)
                            {
                                TraceException(e);
                            }
                        }

                        // ClientState is set to true and ConnectionId to the new dispatcher's Id,
                        // so the stored properties point at this connection.
                        initProperties.Add(HostPropertyType.Id, hostComputer.Id);
                        initProperties.Add(HostPropertyType.MacAddress, macAddress);
                        initProperties.Add(HostPropertyType.Address, ipEndpoint);
                        initProperties.Add(HostPropertyType.SystemName, hostname);
                        initProperties.Add(HostPropertyType.ProductVersion, moduleInfo);
                        initProperties.Add(HostPropertyType.ConnectionId, dispatcher.Id);
                        initProperties.Add(HostPropertyType.ClientState, true);
                        initProperties.Add(HostPropertyType.ClientSecurity, security);
                        initProperties.Add(HostPropertyType.UpdateState, updateState);
                        initProperties.Add(HostPropertyType.OperatingSystemInfo, osInfo);
                        HostSetProperty(hostComputer.Id, initProperties);
                    }

                    // Raised outside the lock. The payload carries both the host entity and the
                    // property dictionary that was just applied.
                    RaiseHostEvent(new HostIdEventArgs(hostComputer.Id, HostEventType.Connected, new object[] { hostComputer, initProperties }));

                    // A failure while reconciling the user session is traced only, and
                    // initialization continues even though the server and client user state may
                    // now differ.
                    try
                    {
                        // ## ProcessUserHostConnect
                        OnProcessUserHostConnect(hostComputer, dispatcher);
                    }
                    catch (Exception e)
                    {
                        TraceException(e);
                        if (TraceEnabled)
                        {
                            TraceMessage($"Failed processing host {hostComputer.Name} user state. User state is now inconsistent on server and client.");
                        }
                    }

                    // The comparison ignores case. For example, a client reporting "pc-07" against
                    // a stored "PC-07" is not renamed, but "pc-08" against "PC-07" is renamed and
                    // SystemName is updated.
                    if (NetworkConfiguration.RestoreHostnames && string.Compare(hostname, hostComputer.Hostname, true) != 0)
                    {
                        dispatcher.Rename(hostComputer.Hostname);
                        HostSetProperty(hostComputer.Id, HostPropertyType.SystemName, hostComputer.Hostname);
                    }

                    // Updates are only considered when no user is logged on. A missing updater is
                    // logged, while a missing installer skips the update without a log entry.
                    if (!IsUserLoggedOn(dispatcher))
                    {
                        if (File.Exists(LOCAL_UPDATER_MODULE_PATH))
                        {
                            if (File.Exists(LOCAL_CLIENT_INSTALLER_PATH))
                            {
                                // update client on connect if version has changed
                                var hostVersionInfo = new System.Version(moduleInfo.ModuleVersion);
                                // An invalid version string from the client throws at the line
                                // above, which is outside this try block. That exception reaches
                                // the outer catch and ends initialization.
                                if (TryGetClientModuleInfo(out var currentModuleInfo))
                                {
                                    var currentVersionInfo = currentModuleInfo.Version;
                                    // Outside a container no semaphore is used, and the flag
                                    // starts as true. Inside a container it becomes true only if
                                    // the semaphore is entered within MAX_CLIENT_UPDATE_WAIT_TIME.
                                    var lockAcquired = !IS_IN_CONTAINER;
                                    try
                                    {
                                        if (IS_IN_CONTAINER)
                                        {
                                            lockAcquired = await _clientUpdateLock.WaitAsync(this.MAX_CLIENT_UPDATE_WAIT_TIME, cancellationToken);
                                        }

                                        // Updates an older client when AutoUpdateClient is set,
                                        // and downgrades a newer one when AutoDowngradeClient is
                                        // set. For example, a host at 2.0 with a server module at
                                        // 2.1 and auto update on is updated, while equal versions
                                        // never are.
                                        if ((hostVersionInfo < currentVersionInfo && Configuration.Service.General.AutoUpdateClient) ||
                                            (hostVersionInfo > currentVersionInfo && Configuration.Service.General.AutoDowngradeClient))
                                        {
                                            // If the container semaphore times out, no update is
                                            // sent and the client goes through normal
                                            // initialization instead.
                                            if (lockAcquired)
                                            {
                                                var updaterData = await FileCacheService.CachedReadFileAsync(LOCAL_UPDATER_MODULE_PATH, cancellationToken);
                                                var installerData = await FileCacheService.CachedReadFileAsync(LOCAL_CLIENT_INSTALLER_PATH, cancellationToken);
                                                dispatcher.UpdateModule(installerData, updaterData);
                                                // Returning skips initialization and the await on
                                                // receiveTask. The finally block still runs, so the
                                                // semaphore is released.
                                                return;
                                            }
                                        }

                                    }
                                    catch (Exception e)
                                    {
                                        // Update failures are logged, and the client then falls
                                        // through to normal initialization.
                                        Logger.LogError(e, "Failed to initiate client update.");
                                    }
                                    finally
                                    {
                                        // Release and collection happen only when this handler
                                        // actually entered the semaphore, so a timed-out wait
                                        // never releases a slot it does not own.
                                        if (IS_IN_CONTAINER & lockAcquired)
                                        {
                                            _clientUpdateLock.Release();
                                            GC.Collect();
                                        }
                                    }

                                }
                            }
                        }
                        else
                        {
                            LogAddInformation("Updater module not found at " + LOCAL_UPDATER_MODULE_PATH + ".", LogCategories.Update);
                        }
                    }

                    // ## InitializeClient

                    var settings = GetSettingsForHost(hostComputer);

                    // The host's number, its out-of-order and locked flags from the stored State,
                    // and its settings are sent after any update decision.
                    dispatcher.SetNumber(hostComputer.Number);
                    dispatcher.SetOutOfOrder(hostComputer.State.HasFlag(HostState.OutOfOrder));
                    dispatcher.SetLockState(hostComputer.State.HasFlag(HostState.Locked));
                    // SetSecurityState(true) is sent when the UpdateState property is missing or
                    // false.
                    if (!HostTryGetProperty<bool>(hostComputer.Id, HostPropertyType.UpdateState, out var secureConnection) || !secureConnection)
                    {
                        dispatcher.SetSecurityState(true);
                    }
                    dispatcher.SetSettings(settings);

                    // file system state verification
                    try
                    {
                        // File system validation errors are logged in the Update category and do
                        // not stop initialization.
                        this.ValidateFileSystem(dispatcher);
                    }
                    catch (Exception e)
                    {
                        this.LogAddError("Client file system verification failed.", e, LogCategories.Update);
                    }

                    // Plugins, application profiles, security profiles and the group configuration
                    // notice are sent in this order. One failure skips the remaining steps, but
                    // SetReady is still sent.
                    try
                    {
                        dispatcher.LoadPlugins();
                        var appList = AppProfileLegacyGet();
                        dispatcher.SetAppProfileList(appList, true);
                        var securityList = SecurityProfileLegacyGet();
                        dispatcher.SetSecurityProfileList(securityList, true);
                        dispatcher.NotifyGroupConfigurationChange(false);
                    }
                    catch (Exception e)
                    {
                        LogAddError("Could not initalize client.", e, LogCategories.Host);
                    }

                    dispatcher.SetReady();

                    // InitComplete is raised only after SetReady, and only on the path where no
                    // update was sent.
                    RaiseHostEvent(new HostIdEventArgs(hostComputer.Id, HostEventType.InitComplete));

                    // The handler now waits until receiving ends, which is when the client
                    // disconnects, the call is cancelled or the connection fails.
                    await receiveTask;
                }
                catch (OperationException)
                {
                    throw;
                }
                catch (ConnectionLostException)
                {
                    throw;
                }
                catch (SocketException)
                {
                    throw;
                }
                catch (Gizmo.Server.Exceptions.MaximumConnectionsException)
                {
                    // The client is told that connections are denied before the exception is
                    // logged and the connection is shut down.
                    dispatcher.TryDenyConnections();
                    throw;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the handler without logging and without shutting the
                // connection down.
                return;
            }
            catch (Exception e)
            {
                LogAddError($"Host initialization failed. Connection {connectionEndpoint}.", e, LogCategories.Network);
                Logger.LogError(e, "Host initialization failed.");
                connection.ShutDown();
            }
        }

        /// <summary>
        /// Lazily created on first read, which raises ConnectionChanged with a null old value. The
        /// setter raises the event with the old and new values, including when the new value is
        /// null.
        /// </summary>
        public SocketConnection StreamConnection
        {
            get
            {
                if (streamConnection == null)
                {
                    streamConnection = new SocketConnection();
                    RaiseConnectionChangedEvent(new ConnectionChangedArgs(null, streamConnection));
                }

                return streamConnection;
            }

            protected set
            {
                var oldValue = streamConnection;
                streamConnection = value;
                RaiseConnectionChangedEvent(new ConnectionChangedArgs(oldValue, value));
            }
        }

        public SocketConnection DataGramConnection
        {
            get
            {
                if (dataGramConnection == null)
                {
                    // The datagram connection is a UDP socket over IPv4.
                    dataGramConnection = new SocketConnection(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    RaiseConnectionChangedEvent(new ConnectionChangedArgs(null, dataGramConnection));
                }

                return dataGramConnection;
            }

            protected set
            {
                var oldValue = dataGramConnection;
                dataGramConnection = value;
                RaiseConnectionChangedEvent(new ConnectionChangedArgs(oldValue, value));
            }
        }

        /// <summary>
        /// Uses the same lazy-create and change-event pattern as StreamConnection, but the setter
        /// is private.
        /// </summary>
        private SocketConnection ManagerConnection
        {
            get
            {
                if (managerConnection == null)
                {
                    managerConnection = new SocketConnection();
                    RaiseConnectionChangedEvent(new ConnectionChangedArgs(null, managerConnection));
                }

                return managerConnection;
            }

            set
            {
                var oldValue = managerConnection;
                managerConnection = value;
                RaiseConnectionChangedEvent(new ConnectionChangedArgs(oldValue, value));
            }
        }

        /// <summary>
        /// Used only on Windows to listen on the loopback address at the manager port. Its new
        /// connections go to the same handler as the manager listener.
        /// </summary>
        private SocketConnection LoopBackConnection
        {
            get
            {
                if (loopBackConnection == null)
                {
                    loopBackConnection = new SocketConnection();
                    RaiseConnectionChangedEvent(new ConnectionChangedArgs(null, loopBackConnection));
                }

                return loopBackConnection;
            }

            set
            {
                var oldValue = loopBackConnection;
                loopBackConnection = value;
                RaiseConnectionChangedEvent(new ConnectionChangedArgs(oldValue, value));
            }
        }

        /// <summary>
        /// Reports the operating system's view of whether any network connection is available, read
        /// fresh on every call.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                return NetworkInterface.GetIsNetworkAvailable();
            }
        }

        /// <summary>
        /// Created on first read but never started or configured here, and no change event is
        /// raised.
        /// </summary>
        public System.Timers.Timer ConnectionTimer
        {
            get
            {
                if (connectionTimer == null)
                {
                    connectionTimer = new System.Timers.Timer();
                }

                return connectionTimer;
            }
        }

        public bool IsNetworkInitialized { get; protected set; }

        /// <summary>
        /// Returns the datatx and datarx counters as they are at the moment of the read.
        /// </summary>
        public long DataTX => datatx;

        public long DataRX => datarx;

        /// <summary>
        /// If startup fails, deinitialization is run to undo any subscriptions or listeners that
        /// were set up. The call re-enters netInitLock on the same thread, which a C# lock allows.
        /// </summary>
        public void OnInitNetwork()
        {
            lock (netInitLock)
            {
                IsNetworkInitialized = OnInitialize();
                if (!IsNetworkInitialized)
                {
                    OnDeinitNetwork();
                }
            }
        }

        public void OnDeinitNetwork()
        {
            lock (netInitLock)
            {
                // The flag is the inverse of the teardown result, so a failed teardown leaves
                // IsNetworkInitialized set to true.
                IsNetworkInitialized = !OnDeinitialize();
            }
        }

        /// <summary>
        /// Returns true when all listeners are accepting and false after logging a critical error.
        /// Partial setup is undone by the caller through OnDeinitNetwork.
        /// </summary>
        bool OnInitialize()
        {
            try
            {
                var networkConfig = Configuration.Service.Network;
                // The datagram connection's traffic is counted through AttachConnectionStats, the
                // same call used for client connections.
                AttachConnectionStats(DataGramConnection);

                // Handlers are subscribed before any listener starts accepting, so bind and
                // connection events are not missed.
                StreamConnection.NewConnection += OnClientConnection;
                StreamConnection.Exception += OnListenerConnectionException;
                StreamConnection.EndpointBound += OnStreamConnectionEndpointBound;

                ManagerConnection.NewConnection += OnManagerConnection;
                ManagerConnection.Exception += OnListenerConnectionException;
                ManagerConnection.EndpointBound += OnStreamConnectionEndpointBound;

                LoopBackConnection.NewConnection += OnManagerConnection;
                LoopBackConnection.Exception += OnListenerConnectionException;
                LoopBackConnection.EndpointBound += OnStreamConnectionEndpointBound;

                // On Windows the loopback address is bound at the manager port before the manager
                // listener binds the configured address at that same port.
                if (Service.IsUnderWindows)
                {
                    // reserve loopback address s port for server application
                    LoopBackConnection.AcceptConnections(IPAddress.Loopback, networkConfig.ManagerBindPort, networkConfig.BackLog);
                }

                // Client and manager listeners use the configured bind address with separate ports
                // and the same backlog.
                ManagerConnection.AcceptConnections(networkConfig.BindIpAddress, networkConfig.ManagerBindPort, networkConfig.BackLog);
                StreamConnection.AcceptConnections(networkConfig.BindIpAddress, networkConfig.BindPort, networkConfig.BackLog);

                // Discovery pings start only when AutoDiscoverClients is set and the listeners
                // have started without throwing.
                if (networkConfig.AutoDiscoverClients)
                {
                    StartPing();
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.LogCritical(e, "Network initialization failed.");
            }

            return false;
        }

        /// <summary>
        /// Tears down in a fixed order: stop pinging, unsubscribe, close the listeners, shut down
        /// and close the datagram socket, clear the properties, then close every client and manager
        /// connection. Returns false if any step outside the inner handlers throws.
        /// </summary>
        bool OnDeinitialize()
        {
            try
            {
                StopPing();
                StreamConnection.NewConnection -= OnClientConnection;
                StreamConnection.Exception -= OnListenerConnectionException;
                StreamConnection.EndpointBound -= OnStreamConnectionEndpointBound;
                ManagerConnection.NewConnection -= OnManagerConnection;
                ManagerConnection.Exception -= OnListenerConnectionException;
                ManagerConnection.EndpointBound -= OnStreamConnectionEndpointBound;
                LoopBackConnection.NewConnection -= OnManagerConnection;
                LoopBackConnection.Exception -= OnListenerConnectionException;
                LoopBackConnection.EndpointBound -= OnStreamConnectionEndpointBound;
                DetachConnectionStats(DataGramConnection);
                StreamConnection.Close();
                ManagerConnection.Close();
                LoopBackConnection.Close();

                // A failed datagram shutdown is logged, and Close still runs from the finally
                // block.
                try
                {
                    try
                    {
                        DataGramConnection.ShutDown(SocketShutdown.Both);
                    }
                    catch (Exception e)
                    {
                        Logger.LogError(e, "Failed to shutdwon broadcast connection.");
                    }
                }
                finally
                {
                    DataGramConnection.Close();
                }
                // Setting null raises ConnectionChanged for each connection, and the next read of
                // a property creates a new instance.
                StreamConnection = null;
                ManagerConnection = null;
                DataGramConnection = null;
                LoopBackConnection = null;

                // Each connection is closed in a finally block, so one that fails to shut down is
                // still closed, and the loop moves on to the next.
                foreach (var connection in ConnectionsGetClient())
                {
                    try
                    {
                        try
                        {
                            connection.ShutDown();
                        }
                        catch (Exception e)
                        {
                            Logger.LogError(e, "Failed to shutdown client connection.");
                        }
                    }
                    finally
                    {
                        connection.Close();
                    }
                }

                foreach (var connection in GetManagerConnections())
                {
                    try
                    {
                        try
                        {
                            connection.ShutDown();
                        }
                        catch (Exception e)
                        {
                            Logger.LogError(e, "Failed to shutdown manager connection.");
                        }
                    }
                    finally
                    {
                        connection.Close();
                    }
                }

                // Reached only when every step above completed or had its error handled inside the
                // loop.
                return true;
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Network deinitialization failed.");
            }

            return false;
        }

        /// <summary>
        /// Deinitialization is decided and run before initialization. An unparsable BindIpAddress
        /// throws here, and that is logged by the catch.
        /// </summary>
        void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            try
            {
                var initialize = false;
                var deiniatialize = false;
                if (IsAvailable)
                {
                    var ipAddress = IPAddress.Parse(this.NetworkConfiguration.BindIpAddress);
                    // Binding to any address ties the network to no particular interface. It is
                    // initialized if not already, and is never torn down while the network is
                    // available.
                    if (IPAddress.Any.Equals(ipAddress))
                    {
                        initialize = !IsNetworkInitialized;
                    }
                    else
                    {
                        // Looks for an Ethernet interface in the Up state that holds the bind
                        // address. Finding one allows initialization, and finding none tears down
                        // an initialized network.
                        var interfaceList = NetTool.GetInterfaceByIp(ipAddress, OperationalStatus.Up, NetworkInterfaceType.Ethernet);
                        if (interfaceList.Count > 0)
                        {
                            deiniatialize = interfaceList.FirstOrDefault().OperationalStatus != OperationalStatus.Up;
                            initialize = !IsNetworkInitialized & !deiniatialize;
                        }
                        else
                        {
                            deiniatialize = IsNetworkInitialized;
                        }
                    }
                }
                else
                {
                    // With no network available at all, an initialized network is torn down.
                    deiniatialize = IsNetworkInitialized;
                }

                if (deiniatialize)
                { OnDeinitNetwork(); }

                if (initialize)
                { OnInitNetwork(); }
            }
            catch (Exception e1)
            {
                Logger.LogError(e1, "Error in address changed event handler.");
            }
        }

        /// <summary>
        /// Initializes when the network becomes available and tears down when it is lost. In each
        /// case it acts only when the flag shows the opposite state.
        /// </summary>
        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (e.IsAvailable)
            {
                if (!IsNetworkInitialized)
                {
                    OnInitNetwork();
                }
            }
            else
            {
                if (IsNetworkInitialized)
                {
                    OnDeinitNetwork();
                }
            }
        }

        #region Device related calls
        /// <summary>
        /// Does nothing when the host has no connected dispatcher, and the same applies to
        /// HostSetModuleState.
        /// </summary>
        public void HostSetPowerState(int hostId, PowerStates state)
        {
            ClientDispatcher dispatcher = HostGetDispatcher(hostId);
            dispatcher?.SetPowerState(state, true, false);
        }

        public void HostSetModuleState(int hostId, ModuleManagement state)
        {
            ClientDispatcher dispatcher = HostGetDispatcher(hostId);
            dispatcher?.SetModuleState(state, false);
        }

        /// <summary>
        /// Saves the Locked flag first and then tells the client if it is connected, so an offline
        /// host picks up the stored state when it next connects.
        /// </summary>
        public void HostSetLockState(int hostId, bool state)
        {
            var host = HostGet(hostId);
            // Only the Locked bit changes. For example, OutOfOrder with state true becomes
            // OutOfOrder|Locked, and Locked|OutOfOrder with false becomes OutOfOrder.
            host.State = state ? (host.State | HostState.Locked) : (host.State & ~HostState.Locked);
            HostUpdate(host);

            ClientDispatcher dispatcher = HostGetDispatcher(hostId);
            dispatcher?.SetLockState(state);
        }

        /// <summary>
        /// Same pattern as HostSetLockState but for the OutOfOrder flag, using the State Add and
        /// Remove helpers and HostUpdate with false.
        /// </summary>
        public void HostSetOrderState(int hostId, bool state)
        {
            var host = HostGet(hostId);
            host.State = state ? host.State.Add(HostState.OutOfOrder) : host.State.Remove(HostState.OutOfOrder);
            HostUpdate(host, false);

            ClientDispatcher dispatcher = HostGetDispatcher(hostId);
            dispatcher?.SetOutOfOrder(state);
        }
        #endregion
    }
}
