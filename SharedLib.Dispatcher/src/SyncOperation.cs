namespace SharedLib.Dispatcher
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using SharedLib.Commands;
    using SharedLib.Dispatcher.Exceptions;

    /// <summary>
    /// A request sent through a dispatcher and the answers it gets: Data holds the parameters of the
    /// last answer. A failure answer makes the waits throw OperationException
    /// (OperationNotSupportedException when the other end has no operation for the command), a lost
    /// connection ConnectionLostException, no answer in time TimeoutException.
    /// </summary>
    internal sealed class SyncOperation : ISyncOperation
    {
        private readonly MessageDispatcherBase dispatcher;
        private readonly Command request;
        private readonly int timeout;
        /// <summary>
        /// completion is created once and never replaced. RunContinuationsAsynchronously keeps
        /// awaiting code from running inside OnResponse on the thread that delivers the answer.
        /// </summary>
        private readonly TaskCompletionSource<object> completion = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Replaced by each SendUpdate, so WaitUpdateEx waits for the answer that follows the
        /// latest update sent.
        /// </summary>
        private TaskCompletionSource<object> update = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);

        public SyncOperation(MessageDispatcherBase dispatcher, Command request, int timeout)
        {
            this.dispatcher = dispatcher;
            this.request = request;
            this.timeout = timeout;
        }

        public int RequestId => request.RequestID;

        public object Data { get; private set; }

        public void StartEx()
        {
            // Registration comes before sending, so an answer that arrives before Send returns
            // still finds this operation. A failed send unregisters, so no registration is left
            // behind.
            dispatcher.Register(this);
            try
            {
                dispatcher.Send(request);
            }
            catch
            {
                dispatcher.Unregister(this);
                throw;
            }
        }

        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            dispatcher.Register(this);
            try
            {
                await dispatcher.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                dispatcher.Unregister(this);
                throw;
            }
        }

        public void WaitCompleteEx() => Wait(completion.Task);

        public Task WaitCompleteAsync(CancellationToken cancellationToken = default) => WaitAsync(completion.Task, cancellationToken);

        public void SendUpdate(params object[] parameters)
        {
            // The fresh source is in place before sending, so the answer to this update finishes
            // it rather than one an earlier answer already finished.
            update = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            dispatcher.Send(CreateFollowUp(CommandStates.Update, parameters));
        }

        public void WaitUpdateEx() => Wait(update.Task);

        public void Release()
        {
            dispatcher.Unregister(this);
            // Unregistration happens either way; the Released notice is sent only while the
            // dispatcher is valid.
            if (dispatcher.IsValid)
                dispatcher.Send(CreateFollowUp(CommandStates.Released, null));
        }

        internal void OnResponse(IDispatcherCommand response)
        {
            switch (response.State)
            {
                case CommandStates.Update:
                    Data = response.Params;
                    update.TrySetResult(Data);
                    break;
                case CommandStates.Completed:
                    Data = response.Params;
                    // Completed and Failed are final. The operation unregisters, and both sources
                    // are finished, so a WaitUpdateEx pending at that moment also returns or
                    // throws. TrySet ignores an outcome after the first.
                    dispatcher.Unregister(this);
                    completion.TrySetResult(Data);
                    update.TrySetResult(Data);
                    break;
                case CommandStates.Failed:
                    Data = response.Params;
                    dispatcher.Unregister(this);
                    var exception = ToException(response);
                    completion.TrySetException(exception);
                    update.TrySetException(exception);
                    break;
            }
        }

        internal void OnConnectionLost()
        {
            dispatcher.Unregister(this);
            var exception = new ConnectionLostException();
            completion.TrySetException(exception);
            update.TrySetException(exception);
        }

        private Command CreateFollowUp(CommandStates state, object[] parameters)
        {
            return new Command(request)
            {
                State = state,
                Params = parameters,
            };
        }

        private static Exception ToException(IDispatcherCommand response)
        {
            // Params itself is checked first, then the entries of ParamsArray; the first exception
            // found is used.
            var remote = response.Params as Exception ?? response.ParamsArray.OfType<Exception>().FirstOrDefault();
            // An OperationException passes through unchanged. A NotSupportedException keeps only
            // its message. With no exception, the message carries OperationState.
            return remote switch
            {
                OperationException operationException => operationException,
                NotSupportedException => new OperationNotSupportedException(remote.Message),
                null => new OperationException($"Operation failed ({response.OperationState})."),
                _ => new OperationException(remote.Message, remote),
            };
        }

        private void Wait(Task task)
        {
            // timeout is in milliseconds; -1 waits without limit.
            if (Task.WaitAny(new[] { task }, timeout) < 0)
                throw OnTimeout();
            // GetResult rethrows the stored exception itself, not wrapped in an
            // AggregateException.
            task.GetAwaiter().GetResult();
        }

        private async Task WaitAsync(Task task, CancellationToken cancellationToken)
        {
            using (var delayCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                var finished = await Task.WhenAny(task, Task.Delay(timeout, delayCancellation.Token)).ConfigureAwait(false);
                // Stops the pending delay once the task has won, so its timer does not keep
                // running.
                delayCancellation.Cancel();
                if (finished != task)
                {
                    // When the caller's token ended the delay, the caller gets
                    // OperationCanceledException rather than a timeout.
                    cancellationToken.ThrowIfCancellationRequested();
                    throw OnTimeout();
                }
            }
            await task.ConfigureAwait(false);
        }

        private TimeoutException OnTimeout()
        {
            // After a timeout a late answer no longer reaches this operation, and its sources stay
            // unfinished.
            dispatcher.Unregister(this);
            return new TimeoutException($"No answer to {request} in {timeout} ms.");
        }
    }
}
