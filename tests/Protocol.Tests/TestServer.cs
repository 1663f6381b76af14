using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using NetLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace Protocol.Tests
{
    /// <summary>
    /// A loopback listener whose connections each get a dispatcher with the given parsers.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private readonly SocketConnection listener = new SocketConnection(new Socket(SocketType.Stream, ProtocolType.Tcp));
        private readonly BlockingCollection<MessageDispatcherBase> accepted = new BlockingCollection<MessageDispatcherBase>();

        public TestServer(params ICommandParser[] parsers)
        {
            listener.NewConnection += (sender, socket) =>
            {
                var connection = new AsyncSocketConnection(socket);
                var dispatcher = new MessageDispatcherBase(connection, parsers);
                dispatcher.DispatcherException += (s, e) => Exceptions.Enqueue(e.Exception);
                connection.Receive();
                accepted.Add(dispatcher);
            };
            listener.AcceptConnections(IPAddress.Loopback, 0, 10);
            Port = ((IPEndPoint)listener.Socket.LocalEndPoint).Port;
        }

        public int Port { get; }

        public ConcurrentQueue<Exception> Exceptions { get; } = new ConcurrentQueue<Exception>();

        /// <summary>
        /// The server end of the next accepted connection.
        /// </summary>
        public MessageDispatcherBase Accepted() => accepted.Take(new CancellationTokenSource(10000).Token);

        public void Dispose() => listener.Close();
    }

    /// <summary>
    /// Gives a command of its type and operation code (parameter 0, read with an unboxing cast as the
    /// server's parsers read it) the operation the test makes.
    /// </summary>
    public sealed class TestParser<TCode> : CommandParserBase where TCode : struct, Enum
    {
        private readonly CommandType type;
        private readonly TCode code;
        private readonly Func<IDispatcherCommand, IOperation> create;

        public TestParser(CommandType type, TCode code, Func<IDispatcherCommand, IOperation> create)
        {
            this.type = type;
            this.code = code;
            this.create = create;
        }

        public override bool TryParse(IDispatcherCommand cmd)
        {
            if (cmd.Type != type || !code.Equals((TCode)cmd.ParamsArray[0]))
                return false;
            cmd.Operation = create(cmd);
            return true;
        }
    }

    public sealed class TestOperation : IOperationBase
    {
        private readonly Action<TestOperation> execute;

        public TestOperation(IDispatcherCommand cmd, Action<TestOperation> execute) : base(cmd)
        {
            this.execute = execute;
        }

        public override void Execute() => execute(this);
    }
}
