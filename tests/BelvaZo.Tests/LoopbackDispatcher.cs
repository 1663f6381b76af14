using BelvaZo.Core;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace BelvaZo.Tests
{
    /// <summary>
    /// Both ends of a dispatcher in one process: remote file requests run through HandleManager
    /// and listings through RemoteEnumerationHost, as the far machine would run them.
    /// </summary>
    public class LoopbackDispatcher : IMessageDispatcher
    {
        public int Id => 1;

        public bool IsValid => true;

        public string Hostname => "loopback";

        public ISyncOperation CreateSyncOperation(CommandType type, params object[] parameters) => new Operation(this, type, parameters);

        public ISyncOperation CreateSyncOperationWithParam(CommandType type, int timeout, object param) => new Operation(this, type, new[] { param });

        private class Operation : ISyncOperation
        {
            private readonly LoopbackDispatcher dispatcher;
            private readonly CommandType type;
            private readonly object[] parameters;
            private RemoteEnumerationHost host;

            public Operation(LoopbackDispatcher dispatcher, CommandType type, object[] parameters)
            {
                this.dispatcher = dispatcher;
                this.type = type;
                this.parameters = parameters;
            }

            public object Data { get; private set; }

            public void StartEx()
            {
                if (type == CommandType.Remote)
                    Data = HandleManager.Execute(dispatcher, parameters);
                else
                    host = new RemoteEnumerationHost((string)parameters[1]);
            }

            public void WaitCompleteEx()
            {
            }

            public Task StartAsync(CancellationToken cancellationToken = default) => Task.Run(StartEx, cancellationToken);

            public Task WaitCompleteAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

            public void SendUpdate(params object[] parameters) => Data = host.Update((ContextEnumerationTypes)parameters[0]);

            public void WaitUpdateEx()
            {
            }

            public void Release() => host?.Dispose();
        }
    }
}
