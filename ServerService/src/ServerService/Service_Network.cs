/*
 * Accepts incoming manager and client socket connections, wires each one into the service's shared
 * registries, and undoes that wiring when the connection ends. For a manager, a ManagerConnection
 * and ManagerDispatcher are stored in ManagerConnections and ManagerReadOnlyAccessList before
 * receiving starts. For a client, the connection is registered under HOST_OP_LOCK and receiving
 * starts. The client is then asked for its identity and matched to a HostComputer by MAC address,
 * which may create, rename or undelete that host. The client may then be updated, or it is
 * configured and marked ready. The two disconnect handlers reverse these registrations, and the
 * Sending and Receiving handlers add transfer counts to the shared datatx and datarx totals.
 */
using CoreLib;
using BelvaZo.Security;
using MessagePack;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NetLib;
using SharedLib;
using SharedLib.Applications;
using SharedLib.Configuration;
using SharedLib.Dispatcher;
using SharedLib.Dispatcher.Exceptions;
using SharedLib.Management;
using Swashbuckle.AspNetCore.Swagger;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Gizmo.DAL.Entities;
using Microsoft.EntityFrameworkCore;
using Serilog.Events;
using Microsoft.Extensions.Hosting;
using System.Security.Cryptography;
using System.ComponentModel.Composition;
using System.Threading;
using Gizmo.Server.Web;
using InvalidOperationException = System.InvalidOperationException;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR;
using Gizmo.DAL;
using Gizmo.Server;
using Serilog.Core;
using Serilog.Sinks.File;
using Serilog;
using Microsoft.AspNetCore.Hosting;
using Serilog.Filters;
using Microsoft.AspNetCore;
using Gizmo.Server.Services;
using System.Threading.Channels;
using Microsoft.AspNetCore.Razor;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Http.Features;
using static SharedLib.HostEventType;
using static SharedLib.LogCategories;
using Microsoft.AspNetCore.SignalR.Client;
using System.Net.WebSockets;
using Microsoft;

namespace ServerService
{
    // Connection
    public partial class Service
    {
        #region Methods

        // Callback to recieve manager connections
        private void OnManagerConnection( IConnection sender, Socket socket )
        {
            // Any failure while setting up a manager connection is logged under the Management
            // category and not rethrown, so the listener that raised this callback never receives
            // an exception from it.
            try
            {
                // Reading RemoteEndPoint throws ObjectDisposedException once the socket is
                // disposed, so the log falls back to a message without the endpoint.
                try
                {
                    Logger.LogTrace("Manager connection from {endpoint}.", socket.RemoteEndPoint.ToString() );
                }
                catch (ObjectDisposedException)
                {
                    Logger.LogTrace("Manager connection from unknown endpoint." );
                }

                var connection = new ManagerConnection(socket)
                {
                    // Required extra settings
                    TraceHandledExceptions = false,
                    RaiseHandledExceptions = true
                };

                // With lingering off, closing the socket returns at once instead of waiting for
                // unsent data. A blocking send fails after 60000 ms, which is 60 seconds. NoDelay
                // turns off Nagle batching so small messages go out immediately.
                socket.LingerState = new LingerOption( false, 0 );
                socket.SendTimeout = 60000;
                socket.NoDelay     = true;
                
                try
                {
                    // A keep-alive failure is logged but does not abort the connection. The inner
                    // try covers the endpoint being disposed while the error is being logged.
                    socket.SetKeepAlive( true, 1, 1, 5 );
                }
                catch ( Exception ex )
                {
                    try
                    {
                        Logger.LogError(ex, "Failed to enable keep alive on manager connection from {endpoint}.", socket.RemoteEndPoint);
                    }
                    catch (ObjectDisposedException)
                    {
                        Logger.LogError(ex, "Failed to enable keep alive on manager connection from unknown endpoint.");
                    }
                }

                // Keep reference to manager dispatcher
                var dispatcher = new ManagerDispatcher( connection );

                // If the connection is already a key, the existing entry is kept and this
                // dispatcher is not stored. This is only traced when TraceEnabled is set, and
                // registration carries on.
                if ( !ManagerConnections.TryAdd( connection, dispatcher ) && TraceEnabled )
                {
                    TraceMessage( @"Manager connection is already present connection dictionary." );
                }

                // Add connection disconnected eventhandler
                connection.EndpointDisconnected += OnManagerDisconnected;
                // These four handlers are subscribed before Receive starts, and
                // OnManagerDisconnected removes exactly the same four.
                connection.Exception            += OnManagerConnectionException;
                connection.Sending              += OnConnectionSending;
                connection.Receiving            += OnConnectionReceiving;

                // Setup manager delegates
                dispatcher.AuthHandler = OperatorAuthenticate;
                // OnManagerDisconnected clears AuthHandler and removes this handler again.
                dispatcher.DispatcherException += OnManagerDispatcherException;
                
                // Add to read only access list
                try
                {
                    // A failure here is only traced, so the manager can still be served without
                    // being in the read-only list.
                    ManagerReadOnlyAccessList.Add( dispatcher );
                }
                catch ( Exception ex )
                {
                    TraceException( ex );
                }

                connection.Receive();

                // Handle web sockets - force synchronous disconnect if connection time out.
                if ( !connection.IsConnected )
                {
                    // If the connection has already dropped by the time this check runs, the
                    // disconnect handler is called directly. This runs the same cleanup the
                    // EndpointDisconnected event would, removing the entries added above.
                    OnManagerDisconnected( connection, new ConnectDisconnectEventArgs() );
                }
            }
            catch ( Exception ex )
            {
                LogAddError( "Manager connection handler exeception.", ex, Management );
            }
        }

        // Callbac to recieve client connections
        private void OnClientConnection( IConnection sender, Socket socket )
        {
            // The endpoint is logged with the same disposed-socket fallback used for managers.
            try
            {
                Logger.LogTrace("Client connection from {endpoint}.", socket.RemoteEndPoint.ToString() );
            }
            catch ( ObjectDisposedException )
            {
                Logger.LogTrace("Client connection from unknown endpoint." );
            }

            // The connection and dispatcher are created outside the try. This lets the final catch
            // shut down the connection and the MaximumConnectionsException handler call the
            // dispatcher.
            var connection = new ClientConnection( socket )
            {
                // Required extra settings
                TraceHandledExceptions = false,
                RaiseHandledExceptions = true
            };

            var client = new ClientDispatcher( connection );

            try
            {
                try
                {
                    // When no further connection is allowed, the exception is caught below, where
                    // the client is told it is denied. It is then rethrown to the outer catch,
                    // which logs it and closes the socket.
                    if (!IsConnectionAllowed())
                    {
                        throw new Gizmo.Server.Exceptions.MaximumConnectionsException(Messages.LICENSE_MAXIMUM_CONNECTIONS_REACHED);
                    }

                    socket.LingerState = new LingerOption(false, 0);
                    socket.SendTimeout = 60000;
                    socket.NoDelay = true;
                    // Both buffer sizes are set to 1073741824 bytes, which is 2^30, on the
                    // connection wrapper. The manager path does not set these.
                    connection.SendBufferSize = 1073741824;
                    connection.ReceiveBufferSize = 1073741824;

                    try
                    {
                        socket.SetKeepAlive(true, 1, 1, 5);
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            Logger.LogError(ex, "Failed to enable keep alive on client connection from {endpoint}.", socket.RemoteEndPoint);
                        }
                        catch (ObjectDisposedException)
                        {
                            Logger.LogError(ex, "Failed to enable keep alive on client connection from unknown endpoint.");
                        }
                    }

                    // If any registration step fails, the catch undoes every step and rethrows.
                    // That covers the access list, the dictionary, the stats and the event
                    // handlers, so no partly registered client is left behind.
                    try
                    {
                        ClientReadOnlyAccessList.Add(client);

                        // ClientConnections is changed only under HOST_OP_LOCK, the same lock
                        // taken by host matching below and by OnClientDisconnected.
                        lock (HOST_OP_LOCK)
                        {
                            ClientConnections.Add(connection, client);
                        }

                        AttachConnectionStats(connection);

                        // Add connection disconnected eventhandler
                        connection.EndpointDisconnected += OnClientDisconnected;
                        connection.Exception += OnClientConnectionException;

                        // Setup client delegates
                        client.DispatcherException += OnClientDispatcherException;
                    }
                    catch
                    {
                        // Each undo step first checks for presence, so the rollback works no
                        // matter which step failed.
                        if (ClientReadOnlyAccessList.Contains(client))
                            ClientReadOnlyAccessList.Remove(client);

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

                        client.DispatcherException -= OnClientDispatcherException;
                        
                        // The bare throw keeps the original exception and stack trace for the
                        // outer catch, which logs it and closes the connection.
                        throw;
                    }

                    // Receiving starts only after registration succeeded. It comes before the
                    // dispatcher calls below that read the client's MAC address, system name,
                    // module, OS and security details.
                    connection.Receive();

                    // The remote address becomes the string stored as the host's IpAddress
                    // property.
                    var clientEndpoint = (IPEndPoint)connection.Socket.RemoteEndPoint;

                    var clientIp = clientEndpoint.Address.ToString();
                    var clientMac = client.GetMacAddress();
                    var clientHostname = client.GetSystemName();

                    // Maintenance state defaults to false when the client answers with
                    // OperationNotSupportedException. Any other exception from these queries goes
                    // to the outer catch and ends the connection.
                    var clientMaintenanceState = false;
                    try
                    {
                        clientMaintenanceState = client.GetMaintenanceState();
                    }
                    catch (SharedLib.Dispatcher.Exceptions.OperationNotSupportedException e)
                    {
                        TraceException(e);
                    }
                    var clientModuleInfo = client.GetModuleInfo();
                    var clientOperatingSystemInfo = client.GetOsInfo();
                    var clientSecurityState = client.GetSecurityState();

                    var properties = new Dictionary<HostPropertyType, object>();
                    HostComputer host;
                    // Lookup, creation, undeletion and property publishing happen under one lock.
                    // Two connections reporting the same MAC therefore pass through this block one
                    // at a time.
                    lock (HOST_OP_LOCK)
                    {
                        // Hosts are matched only by the MAC address the client reports, not by IP
                        // or hostname.
                        host = HostComputerGetByMAC(clientMac);

                        if (host == null)
                        {
                            // With RegisteredOnly set, an unknown MAC gets a plain Exception. The
                            // outer catch logs it and closes the connection, so no host record is
                            // created.
                            if (NetworkConfiguration.RegisteredOnly)
                            {
                                throw new Exception(Messages.HOST_UNREGISTERED_HOST_NOT_ALLOWED);
                            }
                            // A new host takes both Hostname and Name from the client's system
                            // name, and its Number from HostGetNextNumber. The obsolete-member
                            // warning is suppressed only around this initializer.
                            host = new HostComputer()
                            #pragma warning disable CS0618 // Type or member is obsolete
                                { MACAddress = clientMac, Hostname = clientHostname, Name = clientHostname, Number = HostGetNextNumber() };
                            #pragma warning restore CS0618 // Type or member is obsolete
                            HostAdd(host);
                        }
                        else
                        {
                            // When RestoreHostnames is off, the server adopts the client's current
                            // name. When it is on, the stored name is kept here and later pushed
                            // to the client.
                            if (!NetworkConfiguration.RestoreHostnames)
                            {
                                host.Hostname = clientHostname;
                                HostUpdate(host, false);
                            }
                            // A host marked deleted is revived on connect. Its group is cleared
                            // and it gets a fresh number, for example numbers 3 and 7 in the table
                            // give 8. The flags are changed on the in-memory host before saving.
                            // If saving fails, the error is only logged, no HostUndeleted event is
                            // raised, and the connection proceeds with the in-memory values.
                            if (host.IsDeleted)
                            {
                                try
                                {
                                    using (var dbc = GetDbNonProxyContext())
                                    {
                                        host.IsDeleted = false;
                                        host.HostGroupId = null;
                                        // A revived host takes one more than the current highest
                                        // Number in the table, or 1 when the table is empty.
                                        host.Number = dbc.HostComputers.Select(host => host.Number).DefaultIfEmpty(0).Max() + 1;
                                        // Attaching and then marking only Number, HostGroupId and
                                        // IsDeleted as modified makes SaveChanges update just
                                        // those three columns rather than the whole entity.
                                        dbc.HostComputers.Attach(host);
                                        dbc.Entry(host).Property(host => host.Number).IsModified = true;
                                        dbc.Entry(host).Property(host => host.HostGroupId).IsModified = true;
                                        dbc.Entry(host).Property(host => host.IsDeleted).IsModified = true;
                                        dbc.SaveChanges();
                                    }
                                    RaiseHostEvent(new HostIdEventArgs(host.Id, HostEventType.HostUndeleted));
                                }
                                catch (Exception ex)
                                {
                                    LogAddError("Could not undeleted connecting host " + host.Name + ".", ex, LogCategories.Configuration);
                                }
                            }
                        }

                        // If a dispatcher is already registered for this host id, its connection
                        // is shut down and closed before the new properties are published. Errors
                        // from that are only traced.
                        var d = HostGetDispatcher(host.Id);

                        if (d != null)
                        {
                            try
                            {
                                d.Connection.ShutDown();
                                d.Connection.Close();
                            }
                            catch (Exception ex)
                            {
                                TraceException(ex);
                            }
                        }

                        // The properties are published in one HostSetProperty call, with
                        // ConnectionId set to this dispatcher's Id. On disconnect, ModuleInfo,
                        // IpAddress, ConnectionId, Connected and MaintenanceState are reset, while
                        // the other entries here stay.
                        properties.Add(HostPropertyType.HostId, host.Id);
                        properties.Add(HostPropertyType.MACAddress, clientMac);
                        properties.Add(HostPropertyType.IpAddress, clientIp);
                        properties.Add(HostPropertyType.Hostname, clientHostname);
                        properties.Add(HostPropertyType.ModuleInfo, clientModuleInfo);
                        properties.Add(HostPropertyType.ConnectionId, client.Id);
                        properties.Add(HostPropertyType.Connected, true);
                        properties.Add(HostPropertyType.SecurityState, clientSecurityState);
                        properties.Add(HostPropertyType.MaintenanceState, clientMaintenanceState);
                        properties.Add(HostPropertyType.OsInfo, clientOperatingSystemInfo);
                        HostSetProperty(host.Id, properties);
                    }

                    // HostConnected is raised after the lock is released and carries both the host
                    // and the published properties. NodeConnected is raised only at the end, once
                    // the client has been configured.
                    RaiseHostEvent(new HostIdEventArgs(host.Id, HostEventType.HostConnected, new object[] { host, properties }));

                    try
                    {
                        // A failure while restoring the user state on this host is traced and,
                        // when tracing is on, reported. It does not stop the connection.
                        OnProcessUserHostConnect(host, client);
                    }
                    catch (Exception ex)
                    {
                        TraceException(ex);

                        if (TraceEnabled)
                        {
                            TraceMessage($"Failed processing host {host.Name} user state. User state is now inconsistent on server and client.");
                        }
                    }

                    // The comparison ignores case, so a client named "pc-01" and a stored "PC-01"
                    // cause no rename. A real difference renames the client and republishes the
                    // stored name.
                    if (NetworkConfiguration.RestoreHostnames && string.Compare(clientHostname, host.Hostname, true) != 0)
                    {
                        client.Rename(host.Hostname);
                        HostSetProperty(host.Id, HostPropertyType.Hostname, host.Hostname);
                    }

                    // An update is considered only when no user is logged on and both the updater
                    // module and client installer files exist. A missing updater is logged under
                    // Support, while a missing installer is skipped silently.
                    if (!IsUserLoggedOn(client))
                    {
                        if (System.IO.File.Exists(LOCAL_UPDATER_MODULE_PATH))
                        {

                            if (System.IO.File.Exists(LOCAL_CLIENT_INSTALLER_PATH))
                            {
                                // serverModuleVersion holds the version the client reported. This
                                // parse sits outside the try below, so a malformed version string
                                // sends the exception to the outer catch and the connection is
                                // closed.
                                var serverModuleVersion = new Version(clientModuleInfo.ModuleVersion);

                                if (TryGetClientModuleInfo(out var installerModuleInfo))
                                {
                                    var clientInstallerModuleVersion = installerModuleInfo.Version;
                                    var updateLockAvailable = true;
                                    try
                                    {
                                        try
                                        {
                                            // Inside a container, update attempts wait on
                                            // _clientUpdateLock for at most
                                            // MAX_CLIENT_UPDATE_WAIT_TIME. If it is not acquired,
                                            // this connect gets no update and continues with
                                            // normal setup. Outside a container the flag stays
                                            // true.
                                            if (IS_IN_CONTAINER)
                                            {
                                                updateLockAvailable = _clientUpdateLock.Wait(MAX_CLIENT_UPDATE_WAIT_TIME);
                                            }

                                            // For example, a client at 1.2.0 with installer 1.3.0
                                            // updates when AutoUpdateClient is on. A client at
                                            // 1.4.0 with installer 1.3.0 downgrades when
                                            // AutoDowngradeClient is on. Equal versions do
                                            // neither.
                                            if ((serverModuleVersion < clientInstallerModuleVersion && Configuration.Service.General.AutoUpdateClient) ||
                                                (serverModuleVersion > clientInstallerModuleVersion && Configuration.Service.General.AutoDowngradeClient))
                                            {
                                                if (updateLockAvailable)
                                                {
                                                    // Both binaries are read through FileCacheService
                                                    // and waited on synchronously, so this callback's
                                                    // thread blocks until they are loaded.
                                                    var updaterBinary = FileCacheService.CachedReadFileAsync(LOCAL_UPDATER_MODULE_PATH).GetAwaiter().GetResult();
                                                    var installerBinary = FileCacheService.CachedReadFileAsync(LOCAL_CLIENT_INSTALLER_PATH).GetAwaiter().GetResult();                                            

                                                    // After the update is sent, the handler returns. The
                                                    // remaining configuration, SetReady and
                                                    // NodeConnected are skipped for this connection,
                                                    // while the finally block still releases the update
                                                    // lock.
                                                    client.UpdateModule(installerBinary, updaterBinary);
                                                    return;
                                                }
                                            }
                                        }

                                        catch (Exception ex)
                                        {
                                            // A failed update attempt is logged, and the client
                                            // then goes through the normal setup below.
                                            Logger.LogError(ex, "Failed to initiate client update.");
                                        }

                                    }
                                    finally
                                    {
                                        // The lock is released only when running in a container
                                        // and only if it was acquired. A garbage collection is
                                        // forced after every such attempt.
                                        if (IS_IN_CONTAINER && updateLockAvailable)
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
                            LogAddInformation("Updater module not found at " + LOCAL_UPDATER_MODULE_PATH + ".", Support);
                        }
                    }

                    // Configuration is sent in this order: protocol version, number, out-of-order
                    // and lock flags, security state, then settings.
                    client.SetProtocolVersion(1);
                    var clientSettings = GetSettingsForHost(host);
                    client.SetNumber(host.Number);
                    client.SetOutOfOrder(host.State.HasFlag(HostState.OutOfOrder));
                    client.SetLockState(host.State.HasFlag(HostState.Locked));
                    // Security is enabled unless the stored MaintenanceState property exists and
                    // is true. A missing property therefore also sends true.
                    if (!HostTryGetProperty(host.Id, HostPropertyType.MaintenanceState, out bool maintenanceState) || !maintenanceState)
                    {
                        client.SetSecurityState(true);
                    }
                    client.SetSettings(clientSettings);


                    try
                    {                            
                        // A file system validation failure is logged under Support and does not
                        // stop setup.
                        ValidateFileSystem(client);
                    }
                    catch (Exception ex)
                    {
                        LogAddError("Client file system verification failed.", ex, Support);
                    }

                    // A failure anywhere in this block skips its remaining steps, such as the
                    // profile lists, but the client is still marked ready below.
                    try
                    {
                        client.LoadPlugins();

                        var appProfileList = AppProfileLegacyGet();

                        client.SetAppProfileList(appProfileList, true);

                        var secProfileList = SecurityProfileLegacyGet();

                        client.SetSecurityProfileList(secProfileList, true);                    

                        client.NotifyGroupConfigurationChange(false);
                    }
                    catch (Exception ex)
                    {                    
                        LogAddError("Could not initalize client.", ex, LogCategories.Configuration);
                    }

                    // The client is marked ready before NodeConnected is raised, and both happen
                    // only when no update was started.
                    client.SetReady();

                    RaiseHostEvent( new HostIdEventArgs(host.Id, HostEventType.NodeConnected) );
                }
                catch ( OperationException )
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
                catch ( Gizmo.Server.Exceptions.MaximumConnectionsException )
                {
                    // Attempt to notify the client that it's connection will be terminated - this is a 
                    // soft attempt since the client connection could potentially be unstable.                
                    client.TryDenyConnections();               
                    // The rethrow lets the outer catch log the failure and close the connection
                    // after the soft denial.
                    throw;
                }
            }
            catch ( Exception ex )
            {
                // Every setup failure ends here, including ones after registration. It is logged
                // with the endpoint if the socket is still readable, traced, and the connection is
                // shut down in both directions and closed, with close errors only traced.
                try
                {
                    LogAddError( $@"Host initialization failed. Connection {socket.RemoteEndPoint}.", ex, Management );
                }
                catch ( ObjectDisposedException )
                {
                    LogAddError( $@"Host initialization failed. Connection Unknown endpoint.", ex, Management );
                }
     
                TraceException( ex );

                try
                {
                    connection.ShutDown( SocketShutdown.Both );
                    connection.Close();
                }
                catch ( Exception e )
                {
                    TraceException( e );
                }
            }
        }

        // Callback for disconnected managers
        private void OnManagerDisconnected( object sender, ConnectDisconnectEventArgs args )
        {
            // A sender that is not an IConnection is ignored.
            if ( sender is IConnection c )
            {
                try
                {
                    // Socket connections log their endpoint. Other connections log the endpoint
                    // from the current HTTP context, if there is one.
                    if (c is ISocketConnection sc)
                    {
                        try
                        {
                            Logger.LogTrace("Manager disconnected from {endpoint}.", sc.Socket.RemoteEndPoint.ToString());
                        }
                        catch (ObjectDisposedException )
                        {
                            Logger.LogTrace("Manager disconnected from unknown endpoint.");
                        } 
                    }
                    else
                    {
                        var httpCtx = Gizmo.Server.Web.HttpContext.Current;
                        if (httpCtx != null)
                        {
                            Logger.LogTrace("Manager disconnected from {endpoint}.", new IPEndPoint(httpCtx.Connection.RemoteIpAddress, httpCtx.Connection.RemotePort));
                        }
                    }


                    // Remove connection disconnected eventhandler
                    c.EndpointDisconnected -= OnManagerDisconnected;
                    // These are the same handlers subscribed in OnManagerConnection, so a later
                    // event from this connection no longer reaches them.
                    c.Exception            -= OnManagerConnectionException;
                    c.Sending              -= OnConnectionSending;
                    c.Receiving            -= OnConnectionReceiving;
                    
                    // Remove manager dispatcher
                    if ( TryManagerDispatcherGet( c, out var manager ) )
                    {                                               
                        // The dispatcher is removed from the read-only list and its AuthHandler is
                        // cleared before it is detached and reset. A reset failure is only logged.
                        ManagerReadOnlyAccessList.Remove( manager );
                        manager.AuthHandler = null;
                        manager.DispatcherException -= OnManagerDispatcherException;

                        try
                        {
                            manager.DetachCurrent();
                            manager.Reset();
                        }
                        catch ( Exception ex )
                        {
                            Logger.LogError(ex, "Failed reseting dispatcher on disconnect.");
                        }
                    }

                    // Remove connection
                    if ( !ManagerConnections.TryRemove( c, out var _ ) )
                    {
                        // A second call for the same connection finds no entry here and logs this
                        // warning. The shutdown and close below still run.
                        Logger.LogWarning("Manager connection not found in the connection dictionary.");
                    }
                    
                    // Attempt to shut down connection
                    try
                    {
                        // Errors from ShutDown and Close are swallowed because the connection may
                        // already be closed or disposed.
                        c.ShutDown();
                    }
                    catch ( ObjectDisposedException ){}
                    catch{}

                    // Clean up
                    try
                    {
                        c.Close();
                    }
                    catch (ObjectDisposedException) {}
                    catch {}
                }
                catch ( Exception ex )
                {
                    // Any other failure in the cleanup is logged and not rethrown to the event
                    // source.
                    Logger.LogError(ex, "Failed to handle manager disconnection event.");
                }
            }
        }

        private void OnClientDisconnected( object sender, ConnectDisconnectEventArgs args )
        {
            if ( sender is IConnection connection )
            {
                try
                {
                    if (connection is ISocketConnection sc)
                    {
                        try
                        {
                            Logger.LogTrace( "Client disconnected from {endpoint}.", sc.Socket.RemoteEndPoint.ToString() );
                        }
                        catch ( ObjectDisposedException )
                        {
                            Logger.LogTrace( "Client disconnected from unknown endpoint." );
                        } 
                    }

                    // The cleanup holds HOST_OP_LOCK, so it cannot interleave with registration or
                    // host matching in OnClientConnection.
                    lock ( HOST_OP_LOCK )
                    {
                        // Only a registered connection has its dispatcher and host state cleaned
                        // up. An unknown or already removed connection is just shut down and
                        // closed.
                        if ( ClientConnections.ContainsKey( connection ) )
                        {
                            var client = ClientConnections[connection];

                            if (ClientReadOnlyAccessList.Contains(client))
                                ClientReadOnlyAccessList.Remove(client);

                            // Remove connection disconnected eventhandler
                            connection.EndpointDisconnected -= OnClientDisconnected;
                            connection.Exception -= OnClientConnectionException;

                            // Remove client exception eventhandler
                            client.DispatcherException -= OnClientDispatcherException;

                            // The dispatcher's handlers and AuthHandler are cleared before
                            // DetachCurrent and Reset. A failure in those two calls is logged and
                            // the cleanup continues.
                            client.AuthHandler = null;

                            try
                            {
                                client.DetachCurrent();
                                client.Reset();
                            }
                            catch ( Exception ex )
                            {
                                Logger.LogError(ex, "Failed reseting client dispatcher on disconnect.");
                            }
                            
                            // Stats are detached and the dictionary entry removed, mirroring the
                            // registration order in OnClientConnection.
                            DetachConnectionStats(connection);

                            ClientConnections.Remove( connection );                            

                            var host = HostComputerGet(client);

                            if ( host != null )
                            {
                                OnProcessUserHostDisconnect( host, client );

                                // Only connection-specific properties are reset. HostId, MAC
                                // address, hostname, security state and OS info keep their last
                                // values.
                                var properties = new Dictionary<HostPropertyType, object>
                                {
                                    { HostPropertyType.ModuleInfo, null },
                                    { HostPropertyType.IpAddress, null },
                                    { HostPropertyType.ConnectionId, null },
                                    { HostPropertyType.Connected, false },
                                    { HostPropertyType.MaintenanceState, false }
                                };

                                HostSetProperty(host.Id, properties);

                                // HostDisconnected is raised only when a host was found for the
                                // dispatcher. It comes after the user state is processed and the
                                // properties are reset.
                                RaiseHostEvent(new HostIdEventArgs(host.Id, HostEventType.HostDisconnected));
                            }
                        }
                    }

                    // Attempt to shut down connection
                    try
                    {
                        // As with managers, shutdown and close errors are ignored because the
                        // connection may already be gone.
                        connection.ShutDown();
                    }
                    catch ( ObjectDisposedException ){}
                    catch{}

                    // Clean up
                    try
                    {
                        connection.Close();
                    }
                    catch ( ObjectDisposedException ){}
                    catch{}                    
                }
                catch ( Exception ex )
                {
                    Logger.LogError(ex, "Failed to handle client disconnection event.");
                }
            }
        }

        // Callback to relay manager connection exceptions
        private void OnManagerConnectionException( object sender, ExceptionEventArgs args )
        {
            // Logging is the only action taken for connection and dispatcher exceptions in this
            // file.
            Logger.LogError(args.Exception, "Manager connection exception.");
        }

        // Callback to relay client connection exceptions
        private void OnClientConnectionException( object sender, ExceptionEventArgs args )
        {
            Logger.LogError(args.Exception, "Client connection exception.");
        }

        // Callback to relay manager dispatcher exceptions
        private void OnManagerDispatcherException( object sender, DispatcherExceptionEventArgs args )
        {
            Logger.LogError(args.Exception, "Manager dispatcher exception.");
        }

        // Callback to relay client dispatcher exceptions
        private void OnClientDispatcherException( object sender, DispatcherExceptionEventArgs args )
        {
            Logger.LogError(args.Exception, "Client dispatcher exception.");
        }

        // Diagnostics handler
        private void OnStreamConnectionEndpointBound(IConnection sender, EndPoint endpoint)
        {
            // Reports each endpoint the listener binds to, at Information level.
            Logger.LogInformation("Now listening on: {listenEndpoint}", endpoint);
        }
        private void OnListenerConnectionException(object sender, ExceptionEventArgs args )
        {
            // Listener exceptions are logged at Critical level, above the Error level used for
            // single connections.
            Logger.LogCritical(args.Exception, "Server listener connection exception occurred.");
        }

        private void OnConnectionSending( object sender, SendReceiveArgs args )
        {
            // Interlocked.Add keeps the shared total correct when several connections report sends
            // at the same time.
            Interlocked.Add( ref datatx, args.Transfered );
        }

        private void OnConnectionReceiving( object sender, SendReceiveArgs args )
        {
            // Received amounts are added to datarx the same way, using Interlocked.
            Interlocked.Add( ref datarx, args.Transfered );
        }

        #endregion
    }
}
