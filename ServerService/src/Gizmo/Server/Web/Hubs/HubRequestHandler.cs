/*
 * Turns SignalR's one-way sends into awaited request and response calls. Each request gets a fresh
 * correlation id and a TaskCompletionSource stored under its connection; the client answers by
 * calling back into the hub, which routes the reply to RequestCallback to complete the matching
 * source. A connection must be registered by OnConnectedAsync before InvokeAsync can target it,
 * and OnDisconnectedAsync cancels every request still waiting on it. CompanionHubRequestHandler
 * builds fiscal printer commands on top of this.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gizmo.Companion.Messaging;
using Gizmo.PointOfService.Models;
using Gizmo.Web.Api.Messaging;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace Gizmo.Server.Web.Hubs
{
    public abstract class HubRequestHandler<THubType, TRequestMessage, TResponseMessage>
        where THubType : Hub where TRequestMessage : ICorrelationMessage where TResponseMessage : ICorrelationMessage
    {
        /// <summary>
        /// Default wait for a reply; if nothing arrives within 180 seconds the awaiting InvokeAsync
        /// throws TimeoutException.
        /// </summary>
        protected static readonly TimeSpan _defaultResponseTimeout = TimeSpan.FromSeconds(180);
        /// <summary>
        /// Connection id to its pending requests, keyed by correlation id as a string; an inner map
        /// exists only between OnConnectedAsync and OnDisconnectedAsync for that connection.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, TaskCompletionSource<TResponseMessage>>> _connectionMap = new();
        
        private readonly IHubContext<THubType> _hubContext;
        private readonly ILogger _logger;

        public HubRequestHandler(IHubContext<THubType> hubContext, ILogger logger)
        {
            _hubContext = hubContext;
            _logger = logger;
        }

        /// <summary>
        /// Copied into a new list, so callers get a snapshot that later connects and disconnects do
        /// not change.
        /// </summary>
        public IReadOnlyList<string> ConnectedClients => new List<string>(_connectionMap.Keys);

        public ILogger Logger => _logger;

        public Task<TResponseMessage> InvokeAsync(string connectionId, string method, TRequestMessage message, CancellationToken cancellationToken = default)
            => InvokeAsync(connectionId, method, message, _defaultResponseTimeout, cancellationToken);

        public async Task<TResponseMessage> InvokeAsync(string connectionId, string method, TRequestMessage message, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(method))
                throw new ArgumentNullException(nameof(method));

            if (message == null)
                throw new ArgumentNullException(nameof(message));

            // Only connections registered by OnConnectedAsync and not yet removed can be invoked;
            // any other id fails before anything is sent.
            if (!_connectionMap.TryGetValue(connectionId, out var _tasks))
                throw new ArgumentException("Invalid connection id.", nameof(connectionId));

            // Any correlation id the caller set is replaced, so the reply must echo this new value
            // to be matched.
            message.CorrelationId = Guid.NewGuid();

            var request = new TaskCompletionSource<TResponseMessage>();
            // Stored before sending so that a reply arriving before the await below still finds
            // its entry.
            _tasks[message.CorrelationId.ToString()] = request;

            try
            {
                await _hubContext.Clients.Client(connectionId).SendAsync(method, message, cancellationToken);
                // Ends when RequestCallback sets the result, when OnDisconnectedAsync cancels the
                // source, when the timeout passes, or when the token is cancelled.
                var result = await request.Task.WaitAsync(timeout, cancellationToken);
                return result;
            }
            catch (Exception ex) when (ex is TimeoutException || ex is OperationCanceledException)
            {
                // On timeout or cancellation the entry is dropped, so a late reply for it is
                // ignored by RequestCallback; the exception still reaches the caller.
                _tasks.TryRemove(message.CorrelationId.ToString(), out _);
                throw;
            }
        }

        /// <summary>
        /// Completes the pending request matching the reply's connection and correlation id. A
        /// reply from an unknown connection or with an unknown id, such as one arriving after a
        /// timeout, is dropped without error.
        /// </summary>
        internal Task RequestCallback(HubCallerContext context, TResponseMessage commandMessage)
        {
            if (_connectionMap.TryGetValue(context.ConnectionId, out var tasks) &&
                tasks.TryRemove(commandMessage.CorrelationId.ToString(), out var task))
            {
                task.SetResult(commandMessage);
            }

            return Task.CompletedTask;
        }

        internal Task OnDisconnectedAsync(HubCallerContext context, Exception exception)
        {
            Logger.LogInformation("Removing connection: {connectionId}", context.ConnectionId);

            // Removing the whole inner map makes later InvokeAsync calls for this id fail with
            // ArgumentException; each request already waiting ends with a cancellation exception.
            if (_connectionMap.TryRemove(context.ConnectionId, out var tasks))
            {
                // Cancel connection lock tasks
                foreach (var task in tasks)
                    task.Value.SetCanceled();
            }

            return Task.CompletedTask;
        }

        internal Task OnConnectedAsync(HubCallerContext context)
        {
            Logger.LogInformation("Adding connection: {connectionId}", context.ConnectionId);
            // TryAdd leaves the existing map untouched if the same connection id is added again.
            _connectionMap.TryAdd(context.ConnectionId, new());

            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Sends fiscal printer commands to a companion through the client method named Command. Each
    /// public method wraps its arguments in a specific command message and expects a specific
    /// response type, returning only the part the caller needs.
    /// </summary>
    public sealed class CompanionHubRequestHandler : HubRequestHandler<CompanionHub, Gizmo.Web.Api.Messaging.ICommandMessage, Gizmo.Web.Api.Messaging.ICommandMessage>
    {
        public CompanionHubRequestHandler(IHubContext<CompanionHub> hubContext, ILogger<CompanionHubRequestHandler> logger) : base(hubContext, logger)
        {
        }

        /// <summary>
        /// Expects a status response and returns both its printer status and its receipt result.
        /// </summary>
        public async Task<(FiscalPrinterStatusInfo Status, FiscalPrinterReceiptResult Receipt)> OpenShiftAsync(FiscalPrinterCashier cashier, CancellationToken cancellationToken = default)
        {
            var response = await InvokeDefaultConnectionAsync<FiscalPrinterStatusResponseCommandMessage>(
                new FiscalPrinterOpenShiftCommandMessage(cashier), cancellationToken);

            return (response.Status, response.Result);
        }

        public async Task<FiscalPrinterReceiptResult> CloseShiftAsync(FiscalPrinterCashier cashier, CancellationToken cancellationToken = default)
        {
            var response = await InvokeDefaultConnectionAsync<FiscalPrinterReceiptResponseCommandMessage>(
                new FiscalPrinterCloseShiftCommandMessage(cashier), cancellationToken);

            return response.Result;
        }

        public async Task<FiscalPrinterReceiptResult> PrintReceiptAsync(POSReceipt receipt, CancellationToken cancellationToken = default)
        {
            var response = await InvokeDefaultConnectionAsync<FiscalPrinterReceiptResponseCommandMessage>(
                new FiscalPrinterReceiptCommandMessage(receipt), cancellationToken);

            return response.Result;
        }

        public async Task<FiscalPrinterReceiptResult> CashIncomeAsync(decimal amount, CancellationToken cancellationToken = default)
        {
            var response = await InvokeDefaultConnectionAsync<FiscalPrinterReceiptResponseCommandMessage>(
                new FiscalPrinterCashIncomeCommandMessage(amount), cancellationToken);

            return response.Result;
        }

        public async Task<FiscalPrinterReceiptResult> CashOutcomeAsync(decimal amount, CancellationToken cancellationToken = default)
        {
            var response = await InvokeDefaultConnectionAsync<FiscalPrinterReceiptResponseCommandMessage>(
                new FiscalPrinterCashOutcomeCommandMessage(amount), cancellationToken);

            return response.Result;
        }

        public async Task<FiscalPrinterReceiptResult> DepositAsync(POSDepositReceipt receipt, CancellationToken cancellationToken = default)
        {
            var response = await InvokeDefaultConnectionAsync<FiscalPrinterReceiptResponseCommandMessage>(
                new FiscalPrinterDepositCommandMessage(receipt), cancellationToken);

            return response.Result;
        }

        public async Task<FiscalPrinterReceiptResult> PrintTransactionReceiptAsync(POSTransactionReceipt receipt, CancellationToken cancellationToken = default)
        {
            var response = await InvokeDefaultConnectionAsync<FiscalPrinterReceiptResponseCommandMessage>(
                new FiscalPrinterTransactionCommandMessage(receipt), cancellationToken);

            return response.Result;
        }

        public async Task<FiscalPrinterStatusInfo> GetPrinterStatusAsync(CancellationToken cancellationToken = default)
        {
            var response = await InvokeDefaultConnectionAsync<FiscalPrinterStatusResponseCommandMessage>(
                new FiscalPrinterStatusCommandMessage(), cancellationToken);

            return response.Status;
        }

        /// <summary>
        /// No data comes back, but an error reply or an unexpected response type still fails the
        /// returned task.
        /// </summary>
        public Task PrintXReportAsync(CancellationToken cancellationToken = default)
        {
            return InvokeDefaultConnectionAsync<CompanionEmptyResponseCommandMessage>(
                new FiscalPrinterXReportCommandMessage(), cancellationToken);
        }

        public Task PrintReceiptCopyAsync(int receiptNumber, CancellationToken cancellationToken = default)
        {
            return InvokeDefaultConnectionAsync<CompanionEmptyResponseCommandMessage>(
                new FiscalPrinterReceiptCopyCommandMessage(receiptNumber), cancellationToken);
        }

        /// <summary>
        /// The target connection is resolved first, so CompanionNoConnectioNexcption is thrown
        /// before any request is stored when no companion is connected.
        /// </summary>
        private Task<TResponseSpecific> InvokeDefaultConnectionAsync<TResponseSpecific>(Gizmo.Web.Api.Messaging.ICommandMessage message, CancellationToken cancellationToken = default)
            where TResponseSpecific : ICorrelationMessage
            => InvokeAsync<TResponseSpecific>(GetDefaultConnection(), "Command", message, _defaultResponseTimeout, cancellationToken);

        private async Task<TResponseSpecific> InvokeAsync<TResponseSpecific>(string connectionId, string method, Gizmo.Web.Api.Messaging.ICommandMessage message, TimeSpan timeout, CancellationToken cancellationToken = default)
            where TResponseSpecific : ICorrelationMessage
        {
            // Without type arguments this binds to the base class's non-generic InvokeAsync, since
            // TResponseSpecific cannot be inferred from the arguments.
            var responseMessage = await InvokeAsync(connectionId, method, message, timeout, cancellationToken);

            if (responseMessage is TResponseSpecific successMessage)
            {
                return successMessage;
            }

            // An error reply first gets the chance to throw its own exception through TryThrow; if
            // that returns, a plain Exception carrying the error text is thrown.
            if (responseMessage is CompanionErrorCommandMessage errorMessage)
            {
                errorMessage.TryThrow();
                throw new Exception(errorMessage.Message);
            }

            // Any other reply type, such as a status response where a receipt response was
            // expected, ends here.
            throw new NotSupportedException("Copmpanion response message is not supported.");
        }

        /// <summary>
        /// Takes the first id in ConnectedClients; ConcurrentDictionary keeps no order, so with
        /// several companions connected the choice does not follow connection order.
        /// </summary>
        private string GetDefaultConnection()
        {
            var connectionId = ConnectedClients.FirstOrDefault();

            if (connectionId == null)
            {
                throw new CompanionNoConnectioNexcption();
            }

            return connectionId;
        }
    }

    /// <summary>
    /// Thrown by GetDefaultConnection when no companion connection is registered.
    /// </summary>
    public class CompanionNoConnectioNexcption : Exception
    {
        public CompanionNoConnectioNexcption()
        {
        }

        public CompanionNoConnectioNexcption(string message) : base(message)
        {
        }
    }
}
