// Stand-in for the client program of a host PC: connects to the server's client port and answers its requests to a host.
namespace ClientProgram
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Threading;
    using NetLib;
    using SharedLib;
    using SharedLib.Commands;
    using SharedLib.Configuration;
    using SharedLib.Dispatcher;
    using SharedLib.Logging;

    /// <summary>
    /// One host's client: its dispatcher, what it reports about itself and what the server has told it.
    /// </summary>
    public class HostClient : IDisposable
    {
        public HostClient(IConnection connection)
        {
            Dispatcher = new MessageDispatcherBase(connection, new ICommandParser[] { new HostCommandParser(this) });
        }

        /// <summary>
        /// Connects over TCP (NetLib framing) and starts receiving.
        /// </summary>
        public static HostClient Connect(string host, int port)
        {
            var connection = new AsyncSocketConnection(new Socket(SocketType.Stream, ProtocolType.Tcp));
            connection.Connect(new Uri($"tcp://{host}:{port}"));
            var client = new HostClient(connection);
            connection.Receive();
            return client;
        }

        /// <summary>
        /// Connects to a one-time loopback listener and gives back the server's end of the connection, not yet
        /// receiving, for a server-side dispatcher made as the server's own code makes it past its checks.
        /// </summary>
        public static HostClient Loopback(out AsyncSocketConnection serverEnd)
        {
            using var listener = new Socket(SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            listener.Listen(1);
            var client = Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndPoint).Port);
            serverEnd = new AsyncSocketConnection(listener.Accept());
            return client;
        }

        public MessageDispatcherBase Dispatcher { get; }

        #region What the host reports

        public string MacAddress { get; set; } = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(nic => nic.GetPhysicalAddress().ToString())
            .FirstOrDefault(mac => mac.Length > 0) ?? "000000000000";

        public string SystemName { get; set; } = Environment.MachineName;

        public bool MaintenanceState { get; set; }

        public bool SecurityState { get; set; }

        public IApplicationModule ModuleInfo { get; set; } = new ApplicationModule { ModuleType = ModuleEnum.Gizmo, ModuleVersion = "1.0.0.0" };

        public string OsInfo { get; set; } = Environment.OSVersion.VersionString;

        #endregion

        #region What the server told it

        /// <summary>
        /// Arguments of the last request of each kind the server made to this host.
        /// </summary>
        public ConcurrentDictionary<ServiceToHostOpType, object[]> Requests { get; } = new ConcurrentDictionary<ServiceToHostOpType, object[]>();

        /// <summary>
        /// Notifications the server sent (ClientEvent, API, EntitySync, SettingsManagement) and its user session
        /// requests (User: Login, Logout, Unlock, ...): type and parameters.
        /// </summary>
        public ConcurrentQueue<(CommandType Type, object Params)> Events { get; } = new ConcurrentQueue<(CommandType, object)>();

        /// <summary>
        /// Set when the server has sent SetReady (the end of its start-up requests) or DenyConnections.
        /// </summary>
        public ManualResetEventSlim Ready { get; } = new ManualResetEventSlim();

        public bool IsDenied { get; internal set; }

        #endregion

        #region Requests to the server

        /// <summary>
        /// Sends a request and waits for its answer; returns the answer's parameters. A failure throws OperationException.
        /// </summary>
        public object[] Request(CommandType type, params object[] parameters)
        {
            var operation = Dispatcher.CreateSyncOperation(type, parameters);
            operation.StartEx();
            operation.WaitCompleteEx();
            return operation.Data as object[] ?? new[] { operation.Data };
        }

        public object[] User(UserOperations operation, params object[] arguments) => Request(CommandType.User, Prepend(operation, arguments));

        public object[] Applications(ApplicationManagement operation, params object[] arguments) => Request(CommandType.ApplicationManagement, Prepend(operation, arguments));

        public object[] HostEvent(ClientEventTypes eventType, object args) => Request(CommandType.HostEvent, eventType, args);

        public object[] Log(LogMessage message) => Request(CommandType.LogManagement, LogManagement.Add, message);

        private static object[] Prepend(object operation, object[] arguments) => new[] { operation }.Concat(arguments ?? Array.Empty<object>()).ToArray();

        #endregion

        public void Dispose()
        {
            Dispatcher.Dispose();
            try
            {
                Dispatcher.Connection.ShutDown();
            }
            catch (Exception)
            {
                // Already closed.
            }
            Dispatcher.Connection.Close();
        }
    }
}
