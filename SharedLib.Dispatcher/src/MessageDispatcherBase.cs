namespace SharedLib.Dispatcher
{
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel.Composition.Hosting;
    using System.Linq;
    using System.Reflection;
    using System.Security.Claims;
    using System.Security.Permissions;
    using System.Security.Principal;
    using System.Threading;
    using System.Threading.Tasks;
    using NetLib;
    using SharedLib.Commands;
    using SharedLib.Dispatcher.Exceptions;

    /// <summary>
    /// One end of a client or manager connection. Each received frame is a command: an answer goes to
    /// the request this end is waiting on (RequestID); a request is offered to each parser until one
    /// assigns its operation, which then runs under the connection's principal; every state of the
    /// command that the request's ResponseStates names is sent back as an answer.
    /// </summary>
    public class MessageDispatcherBase : IMessageDispatcher, IDisposable
    {
        /// <summary>
        /// This counter is shared by every dispatcher of the process, so dispatcher ids start at 1
        /// and are unique.
        /// </summary>
        private static int lastId;
        /// <summary>
        /// One container is kept per set of assemblies and is reused by later dispatchers. Entries
        /// are never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CompositionContainer> parserContainers = new ConcurrentDictionary<string, CompositionContainer>();

        /// <summary>
        /// These are requests this end sent and is waiting on, by their own request id.
        /// </summary>
        private readonly ConcurrentDictionary<int, SyncOperation> pendingOperations = new ConcurrentDictionary<int, SyncOperation>();
        /// <summary>
        /// These are requests of the other end that have started and not ended, by the other end's
        /// RequestID.
        /// </summary>
        private readonly ConcurrentDictionary<int, IncomingCommand> runningCommands = new ConcurrentDictionary<int, IncomingCommand>();
        private int lastRequestId;
        private bool isDisposed;
        private bool isAttached;

        public MessageDispatcherBase(IConnection connection, IEnumerable<ICommandParser> parsers)
        {
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));
            // The parsers are copied once, so the set stays fixed for the dispatcher's life. Null
            // gives no parsers, and every request then fails as not supported.
            Parsers = parsers?.ToArray() ?? Array.Empty<ICommandParser>();
            // The Id is taken before the pool entry, because the pool is keyed by it. Attach runs
            // last, after every field is set.
            Id = Interlocked.Increment(ref lastId);
            DispatcherPool.Add(this);
            Attach();
        }

        /// <summary>
        /// Uses the parsers the assemblies export ([Export(typeof(ICommandParser))]).
        /// </summary>
        public MessageDispatcherBase(IConnection connection, params Assembly[] parserAssemblies) : this(connection, GetExportedParsers(parserAssemblies))
        {
        }

        #region Properties

        public IConnection Connection { get; }

        public int Id { get; }

        public virtual string Hostname { get; protected set; }

        public bool IsValid => !isDisposed && Connection.IsConnected;

        public DispatcherState State => IsValid ? DispatcherState.Connected : DispatcherState.Disconnected;

        public IEnumerable<ICommandParser> Parsers { get; }

        /// <summary>
        /// Milliseconds a request made with CreateSyncOperation waits for its answer.
        /// </summary>
        public int OperationTimeout { get; set; } = 60000;

        /// <summary>
        /// The user of the connection, set by a successful authentication or by SetPrincipal.
        /// </summary>
        public IPrincipal Principal { get; private set; }

        /// <summary>
        /// Checks the credentials sent by the other end; without a handler they are refused.
        /// </summary>
        public AuthenticationHandler AuthHandler { get; set; }

        #endregion

        #region Events

        public event EventHandler<DispatcherExceptionEventArgs> DispatcherException;

        public event EventHandler<DispatcherStateEventArgs> ConnectionStateChanged;

        #endregion

        #region Public methods

        public static IEnumerable<ICommandParser> GetExportedParsers(params Assembly[] assemblies)
        {
            // The key is the assembly full names in the order given. The same assemblies in
            // another order get a second container.
            var key = string.Join("|", assemblies.Select(assembly => assembly.FullName));
            // GetOrAdd can run the factory more than once under a race, but only one container is
            // kept for the key.
            var container = parserContainers.GetOrAdd(key, _ => new CompositionContainer(new AggregateCatalog(assemblies.Select(assembly => new AssemblyCatalog(assembly)))));
            return container.GetExportedValues<ICommandParser>();
        }

        public void SetPrincipal(IPrincipal principal)
        {
            Principal = principal;
        }

        public ISyncOperation CreateSyncOperation(CommandType type, params object[] parameters)
        {
            return new SyncOperation(this, CreateRequest(type, RequestsType.Request, parameters), OperationTimeout);
        }

        public ISyncOperation CreateSyncOperationWithParam(CommandType type, int timeout, object param)
        {
            // The parameter is sent as it is, not wrapped in an array.
            return new SyncOperation(this, CreateRequest(type, RequestsType.Request, param), timeout);
        }

        /// <summary>
        /// Sends credentials (header name to value) to the other end's AuthHandler; Data holds its result.
        /// </summary>
        public ISyncOperation CreateAuthenticationOperation(CommandType type, IDictionary headers)
        {
            return new SyncOperation(this, CreateRequest(type, RequestsType.Authentication, headers), OperationTimeout);
        }

        /// <summary>
        /// Stops handling the connection's frames and events.
        /// </summary>
        public void DetachCurrent()
        {
            // Shares a lock with Attach, so subscribing and unsubscribing never interleave. A
            // second call does nothing.
            lock (runningCommands)
            {
                if (!isAttached)
                    return;
                Connection.Received -= OnReceived;
                Connection.EndpointConnected -= OnConnected;
                Connection.EndpointDisconnected -= OnDisconnected;
                isAttached = false;
            }
        }

        /// <summary>
        /// Fails the requests still waiting for an answer, releases the open operations of the other
        /// end and forgets the principal.
        /// </summary>
        public void Reset()
        {
            EndRequests();
            Principal = null;
        }

        public void Dispose()
        {
            // The dispatcher is detached first, so no new frame starts work while the requests are
            // ended. It leaves the pool last.
            DetachCurrent();
            Reset();
            isDisposed = true;
            DispatcherPool.Remove(this);
        }

        #endregion

        #region Sending

        /// <summary>
        /// Request ids are per dispatcher and start at 1. The other end's ids live in
        /// runningCommands, so the two may overlap.
        /// </summary>
        internal int NextRequestId() => Interlocked.Increment(ref lastRequestId);

        /// <summary>
        /// A second registration with the same request id replaces the first.
        /// </summary>
        internal void Register(SyncOperation operation) => pendingOperations[operation.RequestId] = operation;

        internal void Unregister(SyncOperation operation) => pendingOperations.TryRemove(operation.RequestId, out _);

        /// <summary>
        /// Id and RequestID are the same fresh number. The other end's answers carry it back and
        /// are matched in pendingOperations.
        /// </summary>
        protected Command CreateRequest(CommandType type, RequestsType requestType, object parameters)
        {
            var requestId = NextRequestId();
            return new Command(this)
            {
                Id = requestId,
                SourceID = Id,
                RequestID = requestId,
                Type = type,
                RequestType = requestType,
                ResponseStates = CommandStates.Update | CommandStates.Completed | CommandStates.Failed,
                Params = parameters,
            };
        }

        internal void Send(IDispatcherCommand command)
        {
            var data = CommandSerializer.Serialize(command);
            Connection.Send(data, 0, data.Length);
        }

        internal Task SendAsync(IDispatcherCommand command, CancellationToken cancellationToken)
        {
            var data = CommandSerializer.Serialize(command);
            return Connection.SendAsync(data, 0, data.Length, cancellationToken);
        }

        private void SendResponse(IDispatcherCommand request, CommandStates state, object[] parameters)
        {
            // The request's ids are copied so that the requester finds its waiting operation by
            // RequestID.
            var response = new Command(this)
            {
                Id = request.Id,
                SourceID = request.SourceID,
                DestinationID = request.DestinationID,
                RequestID = request.RequestID,
                Type = request.Type,
                RequestType = RequestsType.Response,
                OperationState = request.OperationState,
                State = state,
                Params = parameters,
            };

            byte[] data;
            try
            {
                data = CommandSerializer.Serialize(response);
            }
            catch (Exception ex)
            {
                // A result that cannot be encoded fails the request instead of leaving the requester waiting.
                RaiseDispatcherException(ex);
                response.OperationState = OperationState.Failed;
                response.State = CommandStates.Failed;
                response.Params = new object[] { new OperationException($"The answer of {request} could not be encoded. {ex.Message}") };
                // If this encoding also throws, the exception goes to the caller. Every caller
                // here catches it.
                data = CommandSerializer.Serialize(response);
            }

            Connection.Send(data, 0, data.Length);
        }

        #endregion

        #region Receiving

        private void Attach()
        {
            lock (runningCommands)
            {
                Connection.Received += OnReceived;
                Connection.EndpointConnected += OnConnected;
                Connection.EndpointDisconnected += OnDisconnected;
                isAttached = true;
            }
        }

        private void OnReceived(object sender, SentReceivedEventArgs e)
        {
            // The length header of a frame is reported too; only whole frames are commands.
            if (e.Flags.HasFlag(DataFlags.ControlMessage))
                return;

            Command command;
            Exception paramsError;
            try
            {
                // A frame that is not a command is dropped after being reported. Its requester
                // gets no answer, since its ids are unknown.
                command = CommandSerializer.Deserialize(this, e.Buffer, e.Offset, e.Size, out paramsError);
            }
            catch (Exception ex)
            {
                RaiseDispatcherException(ex);
                return;
            }

            if (paramsError != null)
            {
                // The command fails instead of leaving its requester waiting.
                RaiseDispatcherException(paramsError);
                var failure = new OperationException($"The parameters of {command} could not be read. {paramsError.Message}");
                command.OperationState = OperationState.Failed;
                // A request with unreadable parameters is answered as failed at once and never
                // reaches a parser. An answer with them is passed on as a failure, so the waiting
                // request still ends.
                if (command.RequestType != RequestsType.Response)
                {
                    try
                    {
                        SendResponse(command, CommandStates.Failed, new object[] { failure });
                    }
                    catch (Exception ex)
                    {
                        RaiseDispatcherException(ex);
                    }
                    return;
                }
                command.State = CommandStates.Failed;
                command.Params = new object[] { failure };
            }

            Dispatch(command);
        }

        /// <summary>
        /// Runs on the receiving thread: answers are handed over at once, requests and their updates are
        /// queued per request so they run in the order they came.
        /// </summary>
        protected virtual void Dispatch(IDispatcherCommand command)
        {
            switch (command.RequestType)
            {
                case RequestsType.Response:
                    // An answer whose request is no longer waiting, because it timed out or ended,
                    // is dropped.
                    if (pendingOperations.TryGetValue(command.RequestID, out var operation))
                        operation.OnResponse(command);
                    break;

                case RequestsType.Authentication:
                    // Authentication runs on the thread pool, outside the per-request queues. It
                    // has no ordering against other commands.
                    _ = Task.Run(() => Authenticate(command));
                    break;

                default:
                    // A known RequestID means an update or release of a running request. It is
                    // queued after the request's start and earlier updates.
                    if (runningCommands.TryGetValue(command.RequestID, out var incoming))
                    {
                        incoming.Then(() => Update(incoming, command));
                    }
                    else if (command.State == CommandStates.None)
                    {
                        incoming = new IncomingCommand(command);
                        // The entry is stored before the start is queued, so an update arriving
                        // right after already finds it.
                        runningCommands[command.RequestID] = incoming;
                        incoming.Then(() => Execute(command));
                    }
                    break;
            }
        }

        protected virtual void Execute(IDispatcherCommand command)
        {
            // This subscribes before parsing, so every state set during or after Execute can be
            // answered.
            command.StateChange += OnCommandStateChange;
            // The thread is a pool thread, so its principal is restored in finally and does not
            // leak to other work.
            var previousPrincipal = Thread.CurrentPrincipal;
            try
            {
                foreach (var parser in Parsers)
                {
                    if (parser.TryParse(command))
                        break;
                }

                // A command no parser took keeps the default operation, which fails as not supported.
                var operation = command.Operation;

                if (!IsPermitted(operation))
                {
                    command.OperationState = OperationState.AccessDenied;
                    command.UpdateState(CommandStates.Failed, new UnauthorizedAccessException("Access denied."));
                    return;
                }

                // The principal is set only after the permission check and only around Execute.
                Thread.CurrentPrincipal = Principal;
                // Execute may return before the operation ends. The command stays in
                // runningCommands until it completes, fails or is released.
                operation.Execute();
            }
            catch (Exception ex)
            {
                RaiseDispatcherException(ex);
                command.OperationState = OperationState.Failed;
                command.UpdateState(CommandStates.Failed, ex);
            }
            finally
            {
                Thread.CurrentPrincipal = previousPrincipal;
            }
        }

        private void Update(IncomingCommand incoming, IDispatcherCommand update)
        {
            // This is null for an operation that is not an IUpdateOperation. A release still ends
            // such a request, while an update fails it.
            var operation = incoming.Command.Operation as IUpdateOperation;
            try
            {
                if (update.State == CommandStates.Released)
                {
                    // The command is removed and unsubscribed before Release, so states set during
                    // release are not sent back.
                    runningCommands.TryRemove(update.RequestID, out _);
                    incoming.Command.StateChange -= OnCommandStateChange;
                    operation?.Release();
                }
                else if (update.State == CommandStates.Update)
                {
                    if (operation == null)
                        throw new NotSupportedException($"Operation does not take updates. {incoming.Command}");
                    operation.Update(update.ParamsArray);
                }
            }
            catch (Exception ex)
            {
                RaiseDispatcherException(ex);
                incoming.Command.OperationState = OperationState.Failed;
                incoming.Command.UpdateState(CommandStates.Failed, ex);
            }
        }

        private void Authenticate(IDispatcherCommand command)
        {
            var previousPrincipal = Thread.CurrentPrincipal;
            try
            {
                // Without a handler, the request is answered as failed with NotSupportedException.
                var handler = AuthHandler ?? throw new NotSupportedException("Authentication is not supported.");
                // Cleared so that only a principal the handler sets is taken. A handler that sets
                // none leaves the dispatcher's earlier Principal in place.
                Thread.CurrentPrincipal = null;
                var result = handler(command.Params as IDictionary, this);
                if (Thread.CurrentPrincipal != null)
                    SetPrincipal(Thread.CurrentPrincipal);

                command.OperationState = OperationState.Completed;
                SendResponse(command, CommandStates.Completed, new object[] { result });
            }
            catch (Exception ex)
            {
                RaiseDispatcherException(ex);
                command.OperationState = OperationState.Failed;
                try
                {
                    // The exception itself is the parameter. If it cannot be encoded, SendResponse
                    // substitutes an OperationException.
                    SendResponse(command, CommandStates.Failed, new object[] { ex });
                }
                catch (Exception sendException)
                {
                    RaiseDispatcherException(sendException);
                }
            }
            finally
            {
                Thread.CurrentPrincipal = previousPrincipal;
            }
        }

        private void OnCommandStateChange(IDispatcherCommand command, CommandStates state, object[] parameters)
        {
            // A final state ends the request. Later updates for the same RequestID no longer match
            // and are dropped.
            if (state == CommandStates.Completed || state == CommandStates.Failed)
            {
                command.StateChange -= OnCommandStateChange;
                runningCommands.TryRemove(command.RequestID, out _);
            }

            // Only states named in the request's ResponseStates are sent back.
            if (!command.NeedsResponseToState(state))
                return;

            try
            {
                SendResponse(command, state, parameters);
            }
            catch (Exception ex)
            {
                RaiseDispatcherException(ex);
            }
        }

        /// <summary>
        /// An operation class marked with ClaimsPrincipalPermission (Demand) runs only for a principal
        /// holding a claim of the Resource type whose value is the Operation or "*".
        /// </summary>
        protected virtual bool IsPermitted(IOperation operation)
        {
            // Attributes inherited from base classes count too. An operation with none is always
            // permitted.
            foreach (ClaimsPrincipalPermissionAttribute permission in operation.GetType().GetCustomAttributes(typeof(ClaimsPrincipalPermissionAttribute), true))
            {
                // Only Demand is checked. Any other action is ignored.
                if (permission.Action != SecurityAction.Demand)
                    continue;

                // For example, Resource "Host" with Operation "Rename" needs a claim of type
                // "Host" whose value is "Rename" or "*". No principal, or one that is not a
                // ClaimsPrincipal, is denied.
                if (Principal is not ClaimsPrincipal principal
                    || !principal.HasClaim(claim => claim.Type == permission.Resource && (claim.Value == "*" || claim.Value == permission.Operation)))
                    return false;
            }
            return true;
        }

        private void OnConnected(object sender, ConnectDisconnectEventArgs e)
        {
            ConnectionStateChanged?.Invoke(this, new DispatcherStateEventArgs(true));
        }

        private void OnDisconnected(object sender, ConnectDisconnectEventArgs e)
        {
            // Requests are ended before listeners hear of the disconnect. Unlike Reset, this keeps
            // the Principal.
            EndRequests();
            ConnectionStateChanged?.Invoke(this, new DispatcherStateEventArgs(false));
        }

        private void EndRequests()
        {
            // Each waiting request is told that the connection is gone, then all are forgotten.
            foreach (var operation in pendingOperations.Values.ToArray())
                operation.OnConnectionLost();
            pendingOperations.Clear();

            foreach (var incoming in runningCommands.Values.ToArray())
            {
                incoming.Command.StateChange -= OnCommandStateChange;
                // Release is queued after the request's pending work, so it runs after its start
                // and earlier updates.
                incoming.Then(() => (incoming.Command.Operation as IUpdateOperation)?.Release());
            }
            runningCommands.Clear();
        }

        protected void RaiseDispatcherException(Exception ex)
        {
            try
            {
                DispatcherException?.Invoke(this, new DispatcherExceptionEventArgs(ex));
            }
            catch
            {
                // A failing listener does not stop the dispatcher.
            }
        }

        #endregion

        /// <summary>
        /// A request of the other end and the queue of its work (its start, then its updates).
        /// </summary>
        private sealed class IncomingCommand
        {
            /// <summary>
            /// Starts completed, so the first queued action runs at once on the thread pool.
            /// </summary>
            private Task work = Task.CompletedTask;

            public IncomingCommand(IDispatcherCommand command)
            {
                Command = command;
            }

            public IDispatcherCommand Command { get; }

            public void Then(Action action)
            {
                // The lock keeps actions chained in call order. ContinueWith runs even after a
                // failed step, so one failure does not stop the updates behind it.
                lock (this)
                    work = work.ContinueWith(_ => action(), TaskScheduler.Default);
            }
        }
    }
}
