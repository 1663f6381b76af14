// Stand-in for the manager program: connects to the server's manager port, logs an operator in and runs manager operations.
namespace ManagerProgram
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Sockets;
    using NetLib;
    using SharedLib;
    using SharedLib.Commands;
    using SharedLib.Dispatcher;

    public class ManagerClient : IDisposable
    {
        public ManagerClient(IConnection connection)
        {
            Dispatcher = new MessageDispatcherBase(connection, new ICommandParser[] { new ManagerEventParser(this) });
        }

        /// <summary>
        /// Connects over TCP (NetLib framing) and starts receiving.
        /// </summary>
        public static ManagerClient Connect(string host, int port)
        {
            var connection = new AsyncSocketConnection(new Socket(SocketType.Stream, ProtocolType.Tcp));
            connection.Connect(new Uri($"tcp://{host}:{port}"));
            var client = new ManagerClient(connection);
            connection.Receive();
            return client;
        }

        public MessageDispatcherBase Dispatcher { get; }

        /// <summary>
        /// Notifications the server sent (CommandType.ManagerEvent): their parameters.
        /// </summary>
        public ConcurrentQueue<object> Events { get; } = new ConcurrentQueue<object>();

        /// <summary>
        /// Sends the operator's credentials with the name and MAC address of this register; returns the server's answer.
        /// </summary>
        public object Login(string username, string password, string macAddress = "02-00-00-00-00-01", string computerName = null)
        {
            var headers = new Dictionary<string, object>
            {
                ["USERNAME"] = username,
                ["PASSWORD"] = password,
                ["CONNECTION_MAC_ADDERESS"] = macAddress,
                ["COMPUTER_NAME"] = computerName ?? Environment.MachineName,
            };
            var operation = Dispatcher.CreateAuthenticationOperation(CommandType.Manager, headers);
            operation.StartEx();
            operation.WaitCompleteEx();
            return (operation.Data as object[])?.FirstOrDefault();
        }

        /// <summary>
        /// Runs a manager operation and waits for its answer; returns the answer's parameters. A failure throws OperationException.
        /// </summary>
        public object[] Request(ManagerToServiceOpType operation, params object[] arguments)
        {
            var sync = Dispatcher.CreateSyncOperation(CommandType.Manager, new object[] { operation }.Concat(arguments ?? Array.Empty<object>()).ToArray());
            sync.StartEx();
            sync.WaitCompleteEx();
            return sync.Data as object[] ?? new[] { sync.Data };
        }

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

        private sealed class ManagerEventParser : CommandParserBase
        {
            private readonly ManagerClient client;

            public ManagerEventParser(ManagerClient client)
            {
                this.client = client;
            }

            public override bool TryParse(IDispatcherCommand cmd)
            {
                if (cmd.Type != CommandType.ManagerEvent)
                    return false;
                cmd.Operation = new ManagerEventOperation(cmd, client);
                return true;
            }
        }

        private sealed class ManagerEventOperation : IOperationBase
        {
            private readonly ManagerClient client;

            public ManagerEventOperation(IDispatcherCommand cmd, ManagerClient client) : base(cmd)
            {
                this.client = client;
            }

            public override void Execute()
            {
                client.Events.Enqueue(Command.Params);
                RaiseCompleted();
            }
        }
    }
}
