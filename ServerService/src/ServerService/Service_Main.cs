/*
 * Fans service-side events out to connected manager and client dispatchers, raises the matching
 * in-process events, writes buffered log entries to the database under a row cap, and relays web
 * API event messages to user sessions. Each Raise method checks its argument, queues the event
 * through ScheduleManagerEvent and sometimes ScheduleClientEvent, and then invokes the local
 * event. The buffer handlers serialize batches and send them through DispatcherNotifyAsync, which
 * runs one synchronous dispatcher operation per target. EventAsync only writes to
 * _clientEventChannel, and EventReaderAsync is the loop that reads it and forwards each message.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using NetLib;
using Newtonsoft.Json;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using System.Linq;
using System.ServiceModel;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TransformLib;
namespace ServerService
{
    /// <summary>
    /// Service implementation.
    /// </summary>
    public partial class Service : IApplicationExecutablesRepository
                                 , IProductsRepository
                                 , Microsoft.Extensions.Hosting.IHostedService
                                 , IGizmoService
                                 , IHostService
                                 , IGizmoServiceLog
                                 , ILicenseManagmentService
                                 , IConfigurableService
                                 , IUserService
                                 , IGizmoDbContextProvider
                                 , IReportsService
                                 , IBackupService
                                 , ISettingsService
                                 , IDBRepository
                                 , IGizmoDbContextProviderConcrete
                                 , IEventSource
                                 , IClientEventMessageProcessorService
                                 , IDatabaseLogService
                                 , IDatabaseTransactionsService
    {
        /// <summary>
        /// Balances come from UserBalanceGet rather than from the users argument. Each balance
        /// raises UserBalanceChange, all balances go to every connected manager as one
        /// ManagerEvent, and each in-progress session's user gets only their own balance. Because
        /// the method is async void, nothing can await it or catch its exceptions, so every failure
        /// is caught and traced here.
        /// </summary>
        private async void OnBalanceResetProcess(IEnumerable<int> users)
        {

            try
            {
                var BALANCE = UserBalanceGet();
                // Keyed by user id so the session loop below can look up each user's own balance
                // directly.
                var BALANCE_ARGS = BALANCE.ToDictionary(x => x.Key, (y) => new UserBalanceEventArgs(y.Key, y.Value));

                // raise global
                foreach (var ARG in BALANCE_ARGS.Values) UserBalanceChange?.Invoke(this, ARG);

                // Both start empty so Task.WhenAll completes at once when no manager or session
                // needs a message.
                IEnumerable<Task> CLIENT_NOTIFY_TASKS = Enumerable.Empty<Task>();
                IEnumerable<Task> MANAGER_NOTIFY_TASKS = Enumerable.Empty<Task>();

                // notify manager
                var MANAGER_DISPATCHERS = ManagerDispatcherConnectedGet();
                // Serialization is skipped when no manager is connected; otherwise the buffer is
                // built once and shared by every manager send.
                if (MANAGER_DISPATCHERS.Count() > 0)
                {
                    var MESSAGE = new object[] { ServiceToManagerOpType.ManagerEvent, BALANCE_ARGS.Values.ToList() };
                    var EVENT_BUFFER = Transformation.Serialize(MESSAGE);
                    MANAGER_NOTIFY_TASKS = ManagerDispatcherConnectedGet().Select(dispatcher => DispatcherNotifyAsync(dispatcher, CommandType.ManagerEvent, EVENT_BUFFER)).ToArray();
                }

                // notify user
                var users2notify = UserSessionGetActive();
                // Sessions not in progress, and users with no balance entry, yield null instead of
                // a task; ToArray starts all the sends now, before any waiting.
                CLIENT_NOTIFY_TASKS = users2notify.Select(session =>
                {
                    if (session.State != SessionState.InProgress) return null;
                    if (!BALANCE_ARGS.TryGetValue(session.UserId, out var _ARG)) return null;
                    return NotifyUserOfEventAsync(session.UserId,
                                                  ServiceToClientOpType.UserBalance,
                                                  _ARG);

                }).ToArray();

                // Manager and client waits have separate try blocks so a failed manager send still
                // lets the client sends be awaited and traced.
                try
                {
                    await Task.WhenAll(MANAGER_NOTIFY_TASKS).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    TraceException(ex);
                }

                try
                {
                    // Task.WhenAll throws ArgumentException on a null element, so the nulls
                    // produced for skipped sessions must be removed first.
                    var TASKS = CLIENT_NOTIFY_TASKS.Where(task => task != null).ToArray();
                    await Task.WhenAll(TASKS).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    TraceException(ex);
                }

            }
            catch (Exception ex)
            {
                TraceException(ex);
            }
        }

        /// <summary>
        /// Takes one batch of buffered events and routes it three ways: the whole batch goes to
        /// managers, order events go to their users, and reservation events go to the affected
        /// hosts. It is async void like the other buffer handlers, so every error is traced rather
        /// than thrown.
        /// </summary>
        private async void OnManagerEventBufferProcess(IEnumerable<EventArgs> buffer)
        {
            try
            {

                // Empty defaults keep the later waits valid when a branch sends nothing.
                IEnumerable<Task> MANAGERS_NOTIFY_TASKS = Enumerable.Empty<Task>();
                IEnumerable<Task> CLIENT_NOTIFY_TASKS = Enumerable.Empty<Task>();

                // notify manager
                try
                {
                    var MANAGER_DISPATCHERS = ManagerDispatcherConnectedGet();
                    if (MANAGER_DISPATCHERS.Count() > 0)
                    {
                        var MESSAGE = new object[] { ServiceToManagerOpType.ManagerEvent, buffer };
                        var EVENT_BUFFER = Transformation.Serialize(MESSAGE);
                        MANAGERS_NOTIFY_TASKS = MANAGER_DISPATCHERS.Select(dispatcher => DispatcherNotifyAsync(dispatcher, CommandType.ManagerEvent, EVENT_BUFFER)).ToArray();
                    }
                }
                catch (Exception ex)
                {
                    TraceException(ex);
                }

                // notify client
                var USER_ORDERS = buffer.OfType<OrderEventArgsBase>().GroupBy(EVENT => EVENT.UserId);
                // Each user with order events in the batch gets one BufforedStatement message
                // holding all of their events, not one message per event.
                CLIENT_NOTIFY_TASKS = USER_ORDERS.Select(EVENT => NotifyUserOfEventAsync(EVENT.Key, EVENT.ToList())).ToArray();

                // notify host
                var RESERVATION_EVENTS_LAST = buffer.OfType<ReservationEventArgs>().GroupBy(e => e.ReservationId).Select(e => e.Last());
                var RESERVATION_EVENT_HOSTS = RESERVATION_EVENTS_LAST.SelectMany(e => e.Hosts);
                // Distinct notifies a host once even when several reservations name it:
                // reservations with hosts {2,3} and {3} notify hosts 2 and 3. The Select is lazy,
                // so the NotifyClientAsync calls only run when WhenAll enumerates the Union.
                var RESERVATION_HOSTS_TASKS = RESERVATION_EVENT_HOSTS.Distinct().Select(hostId =>
                {
                    // Hosts receive only the ReservationChange op type, with no reservation data.
                    var PARAMS = new object[] { ServiceToClientOpType.ReservationChange };
                    return NotifyClientAsync(hostId, CommandType.ClientEvent, PARAMS);
                });

                CLIENT_NOTIFY_TASKS = CLIENT_NOTIFY_TASKS.Union(RESERVATION_HOSTS_TASKS);

                // any notify task wait
                try
                {
                    await Task.WhenAll(MANAGERS_NOTIFY_TASKS).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    TraceException(ex);
                }

                try
                {
                    await Task.WhenAll(CLIENT_NOTIFY_TASKS).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    TraceException(ex);
                }
            }
            catch (Exception ex)
            {
                TraceException(ex);
            }
        }
        /// <summary>
        /// Only UsageSessionChangedEventArgs in the batch are forwarded, each to its own user under
        /// the UserBalance op type; other event types are ignored here.
        /// </summary>
        private async void OnClientEventBufferProcess(IEnumerable<EventArgs> buffer)
        {
            try
            {
                // notify client
                var USER_ORDERS = buffer.OfType<UsageSessionChangedEventArgs>();
                var CLIENT_NOTIFY_TASKS = USER_ORDERS.Select(ARG => NotifyUserOfEventAsync(ARG.UserId, ServiceToClientOpType.UserBalance, ARG)).ToArray();

                try
                {
                    await Task.WhenAll(CLIENT_NOTIFY_TASKS).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    TraceException(ex);
                }
            }
            catch (Exception ex)
            {
                TraceException(ex);
            }
        }
        /// <summary>
        /// Nothing is written and the batch is dropped while the database is not initialized. Every
        /// failure is logged and swallowed, so a failed batch is lost.
        /// </summary>
        private void LogBufferHandler(IList<Log> entries)
        {
            if (!DbInitialized) return;

            const int MAXIMUM_LOG_ENTRIES = 1000;

            try
            {
                using (var dx = GetDbNonProxyContext())
                {
                    // Change detection is turned off while the range is added and then run once
                    // explicitly, instead of once per added entity.
                    dx.ChangeTracker.AutoDetectChangesEnabled = false;
                    // Set before any change is made; RaiseEventCache is called only after the
                    // transaction has committed and been disposed.
                    dx.IsEventsCached = true;

                    var entityCount = entries.Count;

                    // Enumerable.Reverse followed by Take keeps the last 1000 entries in
                    // newest-first order. For example, 1500 entries keep entries 1500 down to 501.
                    if (entityCount > MAXIMUM_LOG_ENTRIES)
                    {
                        entries = entries.Reverse().Take(MAXIMUM_LOG_ENTRIES).ToList();
                        entityCount = MAXIMUM_LOG_ENTRIES;
                    }

                    dx.Log.AddRange(entries);
                    dx.ChangeTracker.DetectChanges();

                    using (var transaction = dx.Database.BeginTransaction())
                    {
                        // Counts the Log rows and, when the count exceeds @MAX_RECORDS, deletes
                        // the excess rows with the lowest LogId. The trim runs before SaveChanges,
                        // so the new rows are not counted yet. With 200 new entries the limit is
                        // 1200, and the table can hold up to 1400 rows after the save.
                        const string CMD = @"DECLARE @CURRENT_RECORDS AS INT = 0; SELECT @CURRENT_RECORDS = COUNT(*) FROM Log;IF(@CURRENT_RECORDS > @MAX_RECORDS) BEGIN;DECLARE @OVER_LIMIT AS INT = @CURRENT_RECORDS - @MAX_RECORDS;IF @OVER_LIMIT > 0 WITH LOG_EXPRESSION AS (SELECT TOP (@OVER_LIMIT) * FROM [Log] ORDER BY LogId ASC) DELETE FROM LOG_EXPRESSION;SELECT @OVER_LIMIT;END;";
                        dx.Database.ExecuteSqlRaw(CMD, new object[] { new MySqlParameter("MAX_RECORDS", MAXIMUM_LOG_ENTRIES + entityCount) });

                        // The trim and the insert share one transaction, so an exception before
                        // Commit leaves neither applied.
                        dx.SaveChanges();
                        transaction.Commit();
                    }

                    dx.RaiseEventCache();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Log entity buffer handler error.");
            }
        }
        private void RaiseStartupEvent(StartUpEventArgs args)
        {
            // The null check comes first so a null argument never reaches a delegate; the other
            // Raise methods follow the same pattern.
            ThrowIfEventArgsNull(args);
            Startup?.Invoke(this, args);
        }
        private void RaiseShutDownEvent(ShutDownEventArgs args)
        {
            ThrowIfEventArgsNull(args);
            Shutdown?.Invoke(this, args);
        }
        private void RaiseConnectionChangedEvent(ConnectionChangedArgs args)
        {
            ThrowIfEventArgsNull(args);
            ConnectionChanged?.Invoke(this, args);
        }
        private void RaiseLicenseReservationChange(LicenseReservationEventArgs args)
        {
            ThrowIfEventArgsNull(args);

            // Queuing happens before the local handlers run, so the manager still receives the
            // event if a handler throws.
            ScheduleManagerEvent(args);
            // raise events
            LicenseReservationChange?.Invoke(this, args);
        }
        private void RaiseUserStateChangeEvent(UserStateChangeEventArgs args)
        {
            ThrowIfEventArgsNull(args);

            ScheduleManagerEvent(args);
            // raise events
            UserStateChange?.Invoke(this, args);
            // Completed is invoked only after the UserStateChange handlers return; if one of them
            // throws, Completed is not raised and the exception reaches the caller.
            UserStateChangeCompleted?.Invoke(this, args);
        }
        public void RaiseUserProfileChangeEvent(UserProfileChangeEventArgs args)
        {
            ThrowIfEventArgsNull(args);

            // This is the public Raise method, and it queues to both the manager buffer and the
            // client buffer.
            ScheduleManagerEvent(args);
            ScheduleClientEvent(args);
            // raise events
            UserProfileChange?.Invoke(this, args);
        }
        private void RaiseHostEvent(HostIdEventArgs args)
        {
            ThrowIfEventArgsNull(args);

            ScheduleManagerEvent(args);
            // raise events
            HostEvent?.Invoke(this, args);
        }
        private void RaiseHostPropertiesChangeEvent(HostPropertiesChangedEventArgs args)
        {
            ThrowIfEventArgsNull(args);

            ScheduleManagerEvent(args);
            // raise events
            HostPropertiesChange?.Invoke(this, args);
        }
        /// <summary>
        /// The args are built here from the values passed in, so no null check is needed; only the
        /// manager buffer is used.
        /// </summary>
        private void RaiseUserSessionChange(int userId, int hostId, int slot, SessionState state, double span)
        {
            var ARGS = new UserSessionChangedEventArgs(userId, hostId, slot, state, span);
            ScheduleManagerEvent(ARGS);

            UserSessionChange?.Invoke(this, ARGS);
        }
        private void RaiseUsageSessionChange(UsageSessionChangedEventArgs args)
        {
            ThrowIfEventArgsNull(args);

            // Usage session changes go to both buffers; the client buffer handler forwards exactly
            // this args type to its user.
            ScheduleManagerEvent(args);
            ScheduleClientEvent(args);

            UsageSessionChanged?.Invoke(this, args);
        }
        private void RaiseUserBalanceClose(UserBalanceCloseEventArgs args)
        {
            ThrowIfEventArgsNull(args);

            ScheduleManagerEvent(args);
            // raise events
            UserBalanceClose?.Invoke(this, args);
        }
        private void RaiseReservationChange(ReservationEventArgs args)
        {
            ThrowIfEventArgsNull(args);

            ScheduleManagerEvent(args);
            // raise events
            ReservationChange?.Invoke(this, args);
        }
        /// <summary>
        /// Fire-and-forget: the serialized profile settings go to every connected client and the
        /// method returns without waiting. A null list throws before the try, so the caller sees
        /// it; send failures are only traced by the fault-only continuation.
        /// </summary>
        private void AsyncSetAppProfilesList(List<SharedLib.Applications.IAppProfile> profileList)
        {
            if (profileList == null) throw new ArgumentNullException(nameof(profileList));
            try
            {
                var PARAMS = new object[] { SettingsManagement.Profiles, profileList, false };
                var EVENT_ARG_BUFFER = Transformation.Serialize(PARAMS);
                NotifyAllClientAsync(CommandType.SettingsManagement, EVENT_ARG_BUFFER).ContinueWith(t =>
                {
                    if (t.Exception != null)
                    {
                        TraceException(t.Exception);
                    }
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                TraceException(ex);
            }
        }
        /// <summary>
        /// Resolves the dispatcher of the user's current session. When there is none, it returns a
        /// completed task, so callers can await the result whether or not the user is online.
        /// </summary>
        private Task NotifyUserOfEventAsync(int userId, ServiceToClientOpType opType, EventArgs args)
        {
            ThrowIfEventArgsNull(args);
            if (TryGetCurrentSessionDispatcher(userId, out IMessageDispatcher dispatcher))
            {
                var PARAM = new object[] { opType, args };
                return DispatcherNotifyAsync(dispatcher, CommandType.ClientEvent, PARAM);
            }
            return Task.CompletedTask;
        }
        private Task NotifyUserOfEventAsync(int userId, IEnumerable<EventArgs> args)
        {
            if (args == null) throw new ArgumentNullException(nameof(args));
            // An empty batch sends nothing; Count enumerates the sequence once for this check.
            if (args.Count() <= 0) return Task.CompletedTask;

            if (TryGetCurrentSessionDispatcher(userId, out IMessageDispatcher dispatcher))
            {
                var PARAM = new object[] { ServiceToClientOpType.BufforedStatement, args };
                return DispatcherNotifyAsync(dispatcher, CommandType.ClientEvent, PARAM);
            }
            return Task.CompletedTask;
        }
        private async Task NotifyAllClientAsync(CommandType commandType, object param, CancellationToken ct = default)
        {
            // Sends run concurrently; awaiting WhenAll rethrows the first failure, which comes
            // back to the caller through the returned task.
            var TASKS = DispatcherGetConnectedClient().Select(dispatcher => DispatcherNotifyAsync(dispatcher, commandType, param, ct)).ToArray();
            await Task.WhenAll(TASKS).ConfigureAwait(false);
        }
        private Task NotifyClientAsync(int hostId, CommandType commandType, object param, CancellationToken ct = default)
        {
            // A missing or invalid host dispatcher counts as nothing to send and gives a completed
            // task.
            var dispatcher = HostDispatcherGet(hostId, false);
            if (dispatcher != null && dispatcher.IsValid)
                return DispatcherNotifyAsync(dispatcher, commandType, param, ct);
            return Task.CompletedTask;
        }
        /// <summary>
        /// Throws for an invalid dispatcher. It creates a synchronous operation with the given
        /// timeout, or 5000 by default, and awaits both its start and its completion with the same
        /// token, so the task finishes only when the target has completed the operation.
        /// </summary>
        private async Task DispatcherNotifyAsync(IMessageDispatcher dispatcher, CommandType commandType, object param, CancellationToken ct = default, int? timeout = default)
        {
            dispatcher.ThrowIfInvalidDispatcher();
            var OPERATION_TIMEOUT = timeout ?? 5000;
            var operation = dispatcher.CreateSyncOperationWithParam(commandType, OPERATION_TIMEOUT, param);
            await operation.StartAsync(ct).ConfigureAwait(false);
            await operation.WaitCompleteAsync(ct).ConfigureAwait(false);
        }


        /// <summary>
        /// Only enqueues the message; EventReaderAsync reads it later and does the dispatch.
        /// </summary>
        public ValueTask EventAsync(Gizmo.Web.Api.Messaging.IAPIEventMessage apiEventMessage)
        {
            return _clientEventChannel.Writer.WriteAsync(apiEventMessage);
        }

        /// <summary>
        /// Reads messages one at a time until cancellation. Dispatches are awaited in order, so a
        /// slow session delays every later message. A failed dispatch is logged and the loop goes
        /// on, while a closed channel or cancellation ends the loop quietly. Messages of other
        /// types are read and discarded.
        /// </summary>
        private async Task EventReaderAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    var eventMessage = await _clientEventChannel.Reader.ReadAsync(cancellationToken);

                    switch (eventMessage)
                    {
                        case Gizmo.Web.Api.Messaging.AssistanceRequestStatusChangeEventMessage message:
                            {

                                // An assistance request without a user id is dropped; only a user
                                // with a current session dispatcher receives it.
                                if (message.UserId != null)
                                {
                                    if (TryGetCurrentSessionDispatcher(message.UserId.Value, out IMessageDispatcher dispatcher))
                                    {
                                        try
                                        {
                                            await ProcessAPIEventMessageAsync(dispatcher, message, cancellationToken);
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.LogError(ex, "Failed dispatching client api event.");
                                        }
                                    }
                                }

                                break;
                            }
                        case Gizmo.Web.Api.Messaging.UserEnabledChangedEventMessage message:
                            {
                                if (TryGetCurrentSessionDispatcher(message.UserId, out IMessageDispatcher dispatcher))
                                {
                                    try
                                    {
                                        await ProcessAPIEventMessageAsync(dispatcher, message, cancellationToken);
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogError(ex, "Failed dispatching client api event.");
                                    }
                                }

                                break;
                            }
                        default:
                            break;
                    }
                }
            }
            catch (System.Threading.Channels.ChannelClosedException)
            {
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Serializes the message with MessagePack. Every message, whatever its concrete type, is
        /// sent under the AssistanceRequestStatusChange op type with those bytes as the payload. It
        /// uses CreateSyncOperation with no explicit timeout, unlike DispatcherNotifyAsync.
        /// </summary>
        private async Task ProcessAPIEventMessageAsync(IMessageDispatcher dispatcher, Gizmo.Web.Api.Messaging.IAPIEventMessage apiEventMessage, CancellationToken cancellationToken = default)
        {
            dispatcher.ThrowIfInvalidDispatcher();

            var eventBuffer = MessagePack.MessagePackSerializer.Serialize(apiEventMessage, cancellationToken: cancellationToken);

            var param = new object[] { ServiceToClientOpType.AssistanceRequestStatusChange, eventBuffer };
            var operation = dispatcher.CreateSyncOperation(CommandType.ClientEvent, param);
            await operation.StartAsync(cancellationToken).ConfigureAwait(false);
            await operation.WaitCompleteAsync(cancellationToken).ConfigureAwait(false);
        }

        private void ThrowIfEventArgsNull(EventArgs args)
        {
            if (args == null) throw new ArgumentNullException(nameof(args));
        }

        private void ThrowIfDbNotInitialized()
        {
            // Throws ArgumentException rather than an invalid-operation exception; callers
            // catching the uninitialized state must catch this type.
            if (!DbInitialized) throw new ArgumentException("Database not initialized");
        }

        private void ThrowIfEntityNull(object entity)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
        }
        protected void ThrowIfEntitySetNull(object entitySet)
        {
            if (entitySet == null) throw new ArgumentNullException(nameof(entitySet));
        }
        protected void ThrowIfContextIsNull(DefaultDbContext cx)
        {
            if (cx == null) throw new ArgumentNullException(nameof(cx));
        }
        protected void ThrowEntityNotfound<TEntity>(int entityId)
        {
            throw new EntityNotFoundException(entityId, typeof(TEntity));
        }
        protected void ThrowEntityNotfound<TEntity>(object[] keys)
        {
            throw new EntityNotFoundException(keys, typeof(TEntity));
        }
        protected void ThrowEntityNotfound<TEntity>(string key)
        {
            // A blank key raises ArgumentNullException instead of the not-found exception.
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentNullException(nameof(key));
            throw new EntityNotFoundException(new object[] { key }, typeof(TEntity));
        }

        /// <summary>
        /// Returns a new plain Exception carrying only the message, without the original type,
        /// stack trace or inner exception; a null argument throws.
        /// </summary>
        public System.Exception WrapException(System.Exception ex)
        {
            if (ex == null) throw new ArgumentNullException(nameof(ex));
            return new System.Exception(ex.Message);
        }
    }
}
