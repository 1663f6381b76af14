/*
 * Manages user session state, file shares and login queries for the service. UserSessionSetState
 * and UserSessionMove each load a UserSession through a DefaultDbContext the caller supplies,
 * change it, append UserSessionChange history rows and save. OnInitSessions refreshes every
 * session with a stored procedure, restarts the pass stopwatches and starts a one-second timer.
 * The waiting-line and user-enable passes each take a semaphore with zero wait, so a pass that is
 * still running makes a new call return at once instead of waiting. The shares region maps
 * application, mapping and user ids to ids in HandleManager.SharesList, and changes them only
 * while holding SHARE_OPERATION_LOCK. The login and IUserService members read sessions and users
 * for callers.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SharedLib;
using SharedLib.Dispatcher;
using Gizmo.Server.Services;
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.Hosting;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace ServerService
{
    public partial class Service : 
        IApplicationExecutablesRepository,
        IProductsRepository,
        IHostedService,
        IGizmoService,
        IHostService,
        IGizmoServiceLog,
        ILicenseManagmentService,
        IConfigurableService, 
        IUserService,
        IGizmoDbContextProvider,
        IReportsService,
        IBackupService,
        ISettingsService,
        IDBRepository,
        Gizmo.DAL.Contexts.IGizmoDbContextProviderConcrete
        ,Gizmo.Server.Services.Repositories.IEventSource
        
        ,Gizmo.Server.Services.IClientEventMessageProcessorService
        
        ,Gizmo.Server.Services.Repositories.IDatabaseLogService
        ,Gizmo.Server.Services.Repositories.IDatabaseTransactionsService
    {
        #region Shares

        /// <summary>
        /// Sessions the set state.
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="state">The state.</param>
        /// <param name="cx">The cx.</param>
        /// <param name="initiatorId">The initiator identifier.</param>
        /// <returns></returns>
        private Gizmo.DAL.Entities.UserSession UserSessionSetState(
            int sessionId,
            SessionState state,
            Gizmo.DAL.Contexts.DefaultDbContext cx,
            int? initiatorId = null)
        {
            // The context is checked before the lookup because every later read, change and save
            // goes through it.
            ThrowIfContextIsNull(cx);

            // One timestamp is taken so that the Grace, Paused or Ended time written to the
            // session matches the change row's CreatedTime when an initiator is given.
            DateTime now = SharedLib.InternalDate.Now;
            Gizmo.DAL.Entities.UserSession entry = cx.DemandFind<Gizmo.DAL.Entities.UserSession>(sessionId);
                                                
            SessionState oldState = entry.State;
            // An ended session is final. Any further change, even to Ended again, throws before
            // anything is modified or saved.
            if (oldState == SessionState.Ended)
            {
                throw new ArgumentException("oldState", "oldState");
            }

            // Each target state resets or stamps only the timing fields it owns. Each changed
            // property is marked modified explicitly so that the save writes it. Closed, Locked,
            // Maintenance, Starting, Ending and any other value change only State below.
            switch (state)
            {
                // Becoming Active clears pending, grace and pause accounting. For example, a
                // session resumed after a pause starts again with PendSpan, GraceSpan and
                // PauseSpan of 0 and with no PendTime or GraceTime.
                case SessionState.Active:
                    entry.PendSpan = 0;
                    entry.PendTime = null;
                    entry.GraceSpan = 0;
                    entry.GraceTime = null;

                    cx.Entry(entry).Property(x => x.PendSpan).IsModified = true;
                    cx.Entry(entry).Property(x => x.PendTime).IsModified = true;
                    cx.Entry(entry).Property(x => x.GraceSpan).IsModified = true;
                    cx.Entry(entry).Property(x => x.GraceTime).IsModified = true;
                    entry.PauseSpan = 0;
                    cx.Entry(entry).Property(x => x.PauseSpan).IsModified = true;
                    break;
                // Grace and Paused only stamp their start time with now. Their spans are left
                // unchanged here.
                case SessionState.Grace:
                    entry.GraceTime = now;
                    cx.Entry(entry).Property(x => x.GraceTime).IsModified = true;
                    break;
                case SessionState.Paused:
                    entry.PendTime = now;
                    cx.Entry(entry).Property(x => x.PendTime).IsModified = true;
                    break;
                case SessionState.Ended:
                    entry.EndTime = now;
                    cx.Entry(entry).Property(x => x.EndTime).IsModified = true;
                    break;
                case SessionState.Closed:
                case SessionState.Locked:
                case SessionState.Maintenance:
                    break;
                case SessionState.Starting:
                    break;
                case SessionState.Ending:
                    break;
            }

            // The new state is written in every case, including the states whose switch branch
            // changes nothing.
            entry.State = state;

            cx.Entry(entry).Property(x => x.State).IsModified = true;

            // Each call adds one history row with the session's host, slot, user and current Span,
            // tagged with the new state.
            Gizmo.DAL.Entities.UserSessionChange session_change = new Gizmo.DAL.Entities.UserSessionChange()
            {
                HostId = entry.HostId,
                Span = entry.Span,
                State = state,
                UserId = entry.UserId,
                UserSessionId = entry.Id,
                Slot = entry.Slot
            };
            // With an initiator, the row carries an explicit creator and creation time and has
            // IgnoreCreatedUpdate set. Without one, those three fields keep their default values.
            if (initiatorId.HasValue)
            {
                session_change.IgnoreCreatedUpdate = true;
                session_change.CreatedById = initiatorId;
                session_change.CreatedTime = now;
            }
            cx.SessionsChanges.Add(session_change);
            // The session update and the history row go out in one SaveChanges call, so the
            // returned entity's new state is already stored.
            cx.SaveChanges();

            return entry;
        }
        /// <summary>
        /// Moves the host/slot of a session and updates the database and other connected clients.
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="hostId">The host identifier.</param>
        /// <param name="slot">The slot.</param>
        /// <param name="desiredState">Forcefully move and evaluate a new session entry state.</param>
        /// <param name="cx">The cx.</param>
        /// <returns></returns>
        private Gizmo.DAL.Entities.UserSession UserSessionMove(
            int sessionId,
            int hostId,
            int slot,
            SessionState? desiredState,
            Gizmo.DAL.Contexts.DefaultDbContext cx)
        {

            ThrowIfContextIsNull(cx);

            DateTime now = SharedLib.InternalDate.Now;
            // A missing id is handled by DemandFind, while an ended session throws below before
            // any field is changed.
            Gizmo.DAL.Entities.UserSession entry = cx.DemandFind<Gizmo.DAL.Entities.UserSession>(sessionId);
                        
            if (entry.State == SessionState.Ended)
            {
                throw new ArgumentException("State");
            }

            // Host and slot are always overwritten, even when they equal the current values.
            entry.Slot = slot;
            entry.HostId = hostId;

            // A desired state is forced onto the session. Only Active gets extra handling, a
            // PauseSpan reset. Unlike UserSessionSetState, no pend, grace or end fields are
            // touched here.
            if (desiredState.HasValue)
            {
                entry.State = desiredState.Value;
                cx.Entry(entry).Property(x => x.State).IsModified = true;
                switch (desiredState.Value)
                {
                    case SessionState.Active:
                        {
                            entry.PauseSpan = 0;
                            cx.Entry(entry).Property(x => x.PauseSpan).IsModified = true;
                            break;
                        }
                }
            }
            else
            {
                // Without a desired state, the current state is copied in. As a result,
                // desiredState has a value after this branch and the second history row below is
                // added in both cases.
                desiredState = entry.State;
            }
                        
            // Host and slot are marked modified in both branches because every move writes them.
            cx.Entry(entry).Property(x => x.HostId).IsModified = true;
            cx.Entry(entry).Property(x => x.Slot).IsModified = true;

            // The first row records the move itself, with state Moved and the new host and slot.
            Gizmo.DAL.Entities.UserSessionChange session_change = new Gizmo.DAL.Entities.UserSessionChange()
            {
                HostId = entry.HostId,
                Span = entry.Span,
                State = SessionState.Moved,
                UserId = entry.UserId,
                UserSessionId = entry.Id,
                Slot = entry.Slot
            };
            cx.SessionsChanges.Add(session_change);

            // The second row records the state the session holds at its new place. For example,
            // moving an Active session to host 4, slot 2 writes a Moved row and then an Active
            // row, both with host 4 and slot 2.
            if (desiredState.HasValue)
            {
                Gizmo.DAL.Entities.UserSessionChange state_change = new Gizmo.DAL.Entities.UserSessionChange()
                {
                    HostId = entry.HostId,
                    Span = entry.Span,
                    State = desiredState.Value,
                    UserId = entry.UserId,
                    UserSessionId = entry.Id,
                    Slot = entry.Slot
                };
                cx.SessionsChanges.Add(state_change);
            }

            // Both history rows and the session update are saved together.
            cx.SaveChanges();

            return entry;
        }
        /// <summary>
        /// Called when [initialize sessions].
        /// </summary>
        private void OnInitSessions()
        {

            // Before the timer starts, every session is refreshed in the database by a stored
            // procedure. The retry wrapper uses the same arguments as the other database calls
            // here.
            Gizmo.DAL.Contexts.DefaultDbContext.RetryBeforeThrow(() =>
            {
                using (Gizmo.DAL.Contexts.DefaultDbContext cx = new Gizmo.DAL.Contexts.DefaultDbContext())
                {
                    const string refresh_proc = @"
                        CALL `sp_user_session_refresh_all`();
                    ";
                    cx.Database.ExecuteSqlRaw(refresh_proc);
                }

            }, 10, 100, 1000);

            // The stopwatches restart here, so each periodic pass measures its first interval from
            // initialization. For example, the waiting-line pass does nothing until one second
            // after this point.
            this.sessionStopWatch.Restart();
            this.waitingLineStopWatch.Restart();
            this.userEnableStopWatch.Restart();
            this.balanceStopWatch.Restart();
            
            // Any previous timer is disposed first, so calling OnInitSessions again does not leave
            // two timers firing. The new timer fires immediately (due time 0) and then every 1000
            // ms.
            SESSION_UPDATE_TIMER?.Dispose();
            SESSION_UPDATE_TIMER = new Timer(OnUpdateSessionsCallBackAsync, null, 0, 1000);
        }
        /// <summary>
        /// Calls back when [update sessions].
        /// Performs reprocess of sessions by updating session start, time elapsed etc.
        /// </summary>
        /// <param name="state">The state.</param>
        private async void OnUpdateSessionsCallBackAsync(object state)
        {
            // The session pass ends with the auto invoice, balance, enable and waiting-line passes.
            await OnSessionCallback();
        }
        /// <summary>
        /// Tries the automatic invoice asynchronous.
        /// </summary>
        /// <param name="ct">The ct.</param>
        /// <returns></returns>
        private async Task TryAutoInvoiceAsync(CancellationToken ct = default(CancellationToken))
        {
            // The token is passed straight on. This wrapper adds no locking or timing of its own.
            await AutoInvoiceIfAvailableProcess(ct);
        }

        /// <summary>
        /// Runs the waiting-line time update at most about once per second and never alongside
        /// another run of itself.
        /// </summary>
        private async Task TryWaitingLineReprocessAsync(CancellationToken ct = default(CancellationToken))
        {
            // A zero timeout makes WaitAsync return false at once when another pass holds the
            // semaphore. A timer tick that arrives mid-pass is therefore dropped rather than
            // queued.
            bool locked = await waitingLineReprocessLock.WaitAsync(TimeSpan.Zero, ct);
            if(locked)
            {
                try
                {
                    TimeSpan elapsed = waitingLineStopWatch.Elapsed;
                    double elapsedSpanSeconds = elapsed.TotalSeconds;
                    // A call less than one second after the last restart returns without
                    // restarting the stopwatch, so the elapsed time keeps growing until a later
                    // call passes the check. The finally block still releases the semaphore.
                    if (elapsedSpanSeconds < 1)
                    {
                        return;
                    }
                    // The stopwatch restarts before the update runs. elapsedSpanSeconds, e.g.
                    // 1.02, is thus the time since the previous pass, and it is handed to
                    // WaitingLineTimesUpdateAsync.
                    waitingLineStopWatch.Restart();
                    
                    // Configured minutes become seconds, and a missing section or a value of 0
                    // gives 0. For example, NextInLineTime 5 gives 300, and an unset RemoveTime
                    // gives 0.
                    int NEXT_IN_LINE_TIME = (Configuration?.Global?.WaitingLine?.NextInLineTime ?? 0) * 60;
                    int REMOVE_TIME = (Configuration?.Global?.WaitingLine?.RemoveTime ?? 0) * 60;
                    
                    await Gizmo.DAL.Contexts.DefaultDbContext.RetryBeforeThrow(() => Task.Run(async () =>
                    {
                        // Only positive limits become spans. A zero or negative limit becomes
                        // null, which the call below turns into double.MaxValue.
                        TimeSpan? notify_span = NEXT_IN_LINE_TIME > 0 ? TimeSpan.FromSeconds(NEXT_IN_LINE_TIME) : (TimeSpan?)null;
                        TimeSpan? remove_span = REMOVE_TIME > 0 ? TimeSpan.FromSeconds(REMOVE_TIME) : (TimeSpan?)null;

                        // The waiting line times are updated by WaitingLineTimesUpdateAsync; a
                        // null span never times out or removes an entry.
                        await WaitingLineTimesUpdateAsync(elapsedSpanSeconds, notify_span?.TotalSeconds ?? double.MaxValue, remove_span?.TotalSeconds ?? double.MaxValue, ct);
                    }), 10, 100, 1000);
                    
                }
                catch (Exception ex)
                {
                    // Failures, including any left after the retries, are logged and not rethrown,
                    // so later timer ticks still run the pass.
                    Logger.LogError(ex, "Waiting line reprocess failed.");
                }
                finally
                {
                    // The semaphore is released in finally, so an early return or an exception
                    // inside the try cannot leave it held and block every later pass.
                    waitingLineReprocessLock.Release();
                }
            }
        }

        /// <summary>
        /// Performs round of biling to disable users with zero plan balance. 
        /// </summary>
        /// <param name="ct">The ct.</param>
        private async Task TryUserBalanceReprocessAsync(CancellationToken ct = default(CancellationToken))
        {
            // With AutoBillDisableOption.None the method returns without doing any work. Any other
            // option first runs the enable/lock pass.
            if (_autoBillOptions != AutoBillDisableOption.None)
            {
                await TryUserEnableReprocessAsync(ct);
            }
            else
            {
                return;
            }

            // Only the Balance option also runs balance billing. Other options other than None
            // stop after the enable pass.
            switch (this._autoBillOptions)
            {
                case AutoBillDisableOption.Balance:
                    Func<Stopwatch> getWatchFunction = default(Func<Stopwatch>);
                    Func<TimeSpan> getTimerSpanFunction = default(Func<TimeSpan>);
                    Func<object, Task> executeFunction = default(Func<object, Task>);
                    getWatchFunction = () => userEnableStopWatch;
                    // The interval is BILL_CYCLE_SECONDS unless a positive custom bill time is
                    // set. In that case a quarter second is subtracted, e.g. a custom 60 gives
                    // 59.75 s.
                    getTimerSpanFunction =
                        () => TimeSpan.FromSeconds(_customBillTimeSeconds <= 0 ? BILL_CYCLE_SECONDS : _customBillTimeSeconds - 0.25);
                    // The option travels as the untyped state object and is cast back inside the
                    // delegate.
                    executeFunction = async (state) => await BillingReprocessUserBalancesAsync((AutoBillDisableOption)state);
                    // BillingAsync receives the stopwatch, the interval and the work as delegates,
                    // with the current option as the state argument.
                    await BillingAsync(getWatchFunction, getTimerSpanFunction, executeFunction, this._autoBillOptions);
                    break;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="ct"></param>
        /// <returns></returns>
        private async Task TryUserEnableReprocessAsync(CancellationToken ct = default(CancellationToken))
        {
            // Uses the same zero-wait semaphore pattern as the waiting-line pass: while a pass is
            // running, a new call returns at once.
            bool locked = await userEnableReprocessLock.WaitAsync(TimeSpan.Zero, ct);
            if(locked)
            {
                try
                {
                    TimeSpan elapsed = userEnableStopWatch.Elapsed;
                    double elapsedSpanSeconds = elapsed.TotalSeconds;
                    // The pass runs only once BILL_CYCLE_SECONDS have passed since the last
                    // restart. Earlier calls return and leave the stopwatch running.
                    if (elapsedSpanSeconds < BILL_CYCLE_SECONDS)
                    {
                        return;
                    }
                    userEnableStopWatch.Restart();
             
                    // The current time is taken once, outside the query, so the whole pass
                    // compares against one instant.
                    DateTime currentDateTime = SharedLib.InternalDate.Now;

                    await Gizmo.DAL.Contexts.DefaultDbContext.RetryBeforeThrow(() => Task.Run(() =>
                    {
                        using (Gizmo.DAL.Contexts.DefaultDbContext cx = new Gizmo.DAL.Contexts.DefaultDbContext())
                        {
                            // The limit in seconds depends only on whether a positive custom bill
                            // time is set, and it feeds date_limit_span for the query below.
                            int _MAX_ELAPSED_SPAN_SECONDS = this._customBillTimeSeconds <= 0 ? (int)BILL_CYCLE_SECONDS : DateTime.MaxValue.Second;

                            TimeSpan date_limit_span = TimeSpan.FromSeconds(_MAX_ELAPSED_SPAN_SECONDS);

                            // Selects every Canceled session, plus Starting sessions whose
                            // creation time plus PendSpan is not before now and whose difference
                            // to now, times 1.1, reaches the limit. EF.Functions.DateDiffSecond
                            // can only be translated by the database provider, so this filter is
                            // evaluated by the database, not in memory.
                            var sessions_to_cancel = cx.Sessions.
                                Where(x => 
                                    (
                                        x.State == SessionState.Starting
                                        && x.CreatedTime.Value.AddSeconds((int)x.PendSpan) >= currentDateTime
                                        && EF.Functions.DateDiffSecond(x.CreatedTime.Value.AddSeconds((int)x.PendSpan), currentDateTime) * 1.1 
                                            /*factor 1.1, there is 250 milliseconds of carrera*/
                                       >= date_limit_span.TotalSeconds
                                    )
                                    || (x.State == SessionState.Canceled)                                        
                                ).
                                AsQueryable();
                            // For each selected session, the host's HDMI device (if any) is sent
                            // zero time, and then the session is set to Locked.
                            foreach (var session in sessions_to_cancel)
                            {
                                var host = session.Host;
                                // The first DeviceHdmi among the host's devices is used. A session
                                // with no host, or a host without such a device, goes straight to
                                // locking.
                                var hdmiDevice = host?.Devices.Select(a => a.Device).OfType<DeviceHdmi>().FirstOrDefault();
                                if (hdmiDevice != null)
                                {
                                    // A failed send is traced and does not stop the session from
                                    // being locked.
                                    try
                                    {
                                        // No time left (0) turns the device off.
                                        HDMIDeviceMessageExchangeService.SendMessageAsync(hdmiDevice.UniqueId, new HDMIDevice.DeviceStateMessage() { TotalTime = 0 }).GetAwaiter().GetResult();
                                    }
                                    catch (Exception ex)
                                    {
                                        TraceException(ex);
                                    }
                                }

                                // Locked changes only State in UserSessionSetState. Each call also
                                // adds a change row and saves on its own, so sessions locked
                                // before a later failure stay locked.
                                UserSessionSetState(session.Id, SessionState.Locked, cx);
                            }
                        }

                    }), 10, 100, 1000);
                }
                catch (Exception ex)
                {
                    // An exception left after the retries is logged, so it does not escape the
                    // pass or stop later ticks.
                    Logger.LogError(ex, "User enable reprocess failed.");
                }
                finally
                {
                    userEnableReprocessLock.Release();
                }
            }
        }

        private void OnDeInitSessions()
        {
            // Disposing the timer stops further ticks. It does not wait for a callback that is
            // already running.
            SESSION_UPDATE_TIMER?.Dispose();
        }

        #endregion

        #region Apps, Mappings And Users Shares
        /// <summary>
        /// Maps a user id to the share id of that user's folder. The dictionary is created on first
        /// access.
        /// </summary>
        private Dictionary<int, int> UserShareMap
        {
            get
            {
                if (userShares == null)
                {
                    userShares = new Dictionary<int, int>();
                }
                return userShares;
            }
        }

        /// <summary>
        /// Maps an application id to the set of share ids added for its cached deployments.
        /// </summary>
        private Dictionary<int, HashSet<int>> AppShareMap
        {
            get
            {
                if (appShares == null)
                {
                    appShares = new Dictionary<int, HashSet<int>>();
                }
                return appShares;
            }
        }

        /// <summary>
        /// Maps a mapping id to the share id of its source path.
        /// </summary>
        private Dictionary<int, int> MappingShareMap
        {
            get
            {
                if (mappingShares == null)
                {
                    mappingShares = new Dictionary<int, int>();
                }
                return mappingShares;
            }
        }

        /// <summary>
        /// This read-only access list is created once and shared by the defaults share and every
        /// application deployment share.
        /// </summary>
        private BelvaZo.Security.cyAccessList ClientReadOnlyAccessList
        {
            get
            {
                if (fileAccessList == null)
                {
                    fileAccessList = new BelvaZo.Security.cyAccessList() { Access = System.IO.FileAccess.Read };
                }
                return fileAccessList;
            }
        }

        /// <summary>
        /// This read-only access list is created once and used for the local installer share.
        /// </summary>
        private BelvaZo.Security.cyAccessList ManagerReadOnlyAccessList
        {
            get
            {
                if (installersAccessList == null)
                {
                    installersAccessList = new BelvaZo.Security.cyAccessList() { Access = System.IO.FileAccess.Read };
                }
                return installersAccessList;
            }
        }
        /// <summary>
        /// Holds the share id of the defaults user-data folder. If no path is configured, it keeps
        /// its previous value, which is 0 on first init.
        /// </summary>
        public int DefaultsShareId { get; private set; }
        /// <summary>
        /// Initializes the shares.
        /// </summary>
        private void OnInitShares()
        {
            // The whole rebuild holds SHARE_OPERATION_LOCK. AppShareAdd and MappingShareAdd lock
            // the same object again, which a monitor allows for the thread that already owns it.
            lock (SHARE_OPERATION_LOCK)
            {
                // The shares list is emptied before the shares are added again below.
                BelvaZo.Core.HandleManager.SharesList.Clear();

                using (Gizmo.DAL.Contexts.DefaultDbContext cx = GetDbNonProxyContext())
                {
                    // Only the ids are read here. AppShareAdd loads each application again in its
                    // own context.
                    var ids = cx.Applications.Select(x => x.Id).ToList();
                    foreach (var item in ids)
                    {
                        AppShareAdd(item);
                    }
                }

                // Every mapping is passed in, and MappingShareAdd decides for each one whether to
                // add, update or remove its share.
                var mappings = MappingGet();
                foreach (var item in mappings)
                {
                    MappingShareAdd(item);
                }

                string share_path = Configuration.Service.FileSystem.DefaultsUserDataPath;
                if (!string.IsNullOrWhiteSpace(share_path))
                {
                    // Environment variables in the configured path are expanded, and a relative
                    // result is placed under MOUNT_PATH. For example, Defaults becomes MOUNT_PATH
                    // combined with Defaults.
                    string path = Environment.ExpandEnvironmentVariables(share_path);
                    if (!System.IO.Path.IsPathRooted(path))
                    {
                        path = System.IO.Path.Combine(Service.MOUNT_PATH, path);
                    }
                    DefaultsShareId = BelvaZo.Core.HandleManager.SharesList.Add(
                        path,
                        this.ClientReadOnlyAccessList
                        );
                }

                // The installer share is added on every init, whether or not a defaults path is
                // set.
                BelvaZo.Core.HandleManager.SharesList.Add(LOCAL_INSTALLER_PATH, ManagerReadOnlyAccessList);
            }
        }
        private void OnDeInitShares()
        {
        }
        /// <summary>
        /// Apps the share add.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        private void AppShareAdd(int appId)
        {
            lock (SHARE_OPERATION_LOCK)
            {
                using (Gizmo.DAL.Contexts.DefaultDbContext cx = GetDbContext())
                {
                    var app = cx.DemandFind<Gizmo.DAL.Entities.App>(appId);

                    // Removing first makes the Add below safe against an existing key when an
                    // application is shared again.
                    AppShareRemove(appId); // Remove all non connected application shares before adding new resources

                    AppShareMap.Add(appId, new HashSet<int>());

                    // These process-wide variables expose the application's publisher, developer
                    // and title to ExpandEnvironmentVariables on deployment sources. Null values
                    // become empty strings.
                    Environment.SetEnvironmentVariable("ENTRYPUBLISHER", app.Publisher?.Name ?? string.Empty);
                    Environment.SetEnvironmentVariable("ENTRYDEVELOPER", app.Developer?.Name ?? string.Empty);
                    Environment.SetEnvironmentVariable("ENTRYTITLE", app.Title ?? string.Empty);

                    foreach (var item in app.AppExes)
                    {
                        // During each exe's loop, ENTRYSOURCE and ENTRYDESTINATION hold that exe's
                        // default deployment, and they are cleared after it.
                        Environment.SetEnvironmentVariable("ENTRYSOURCE", item.DefaultDeployment?.Source ?? string.Empty);
                        Environment.SetEnvironmentVariable("ENTRYDESTINATION", item.DefaultDeployment?.Destination ?? string.Empty);
                        foreach (var deploy in item.Deployments)
                        {
                            // Deployments marked NoCache get no share.
                            if (deploy.Deployment.Options.HasFlag(DeployOptionType.NoCache))
                            {
                                continue;
                            }
                            string dpath = Environment.ExpandEnvironmentVariables(deploy.Deployment.Source);
                            // Every other deployment source becomes a read-only share. Its id is
                            // kept under the application so that AppShareRemove can drop it later.
                            int id = BelvaZo.Core.HandleManager.SharesList.Add(
                                dpath,
                                this.ClientReadOnlyAccessList
                                );

                            AppShareMap[appId].Add(id);
                        }
                        Environment.SetEnvironmentVariable("ENTRYSOURCE", string.Empty);
                        Environment.SetEnvironmentVariable("ENTRYDESTINATION", string.Empty);
                    }

                    // The variables are reset once the application is processed, so their values
                    // do not remain for later expansions in the process.
                    Environment.SetEnvironmentVariable("ENTRYPUBLISHER", string.Empty);
                    Environment.SetEnvironmentVariable("ENTRYDEVELOPER", string.Empty);
                    Environment.SetEnvironmentVariable("ENTRYTITLE", string.Empty);

                }
            }
        }
        /// <summary>
        /// Apps the share remove.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        private void AppShareRemove(int appId)
        {
            lock (SHARE_OPERATION_LOCK)
            {
                HashSet<int> list;
                // An application id that is not in the map changes nothing.
                if (AppShareMap.TryGetValue(appId, out list))
                {
                    foreach (var item in list)
                    {
                        // Ids no longer present in the shares list, for example after OnInitShares
                        // emptied it, are skipped rather than removed.
                        if (BelvaZo.Core.HandleManager.SharesList.HasShareId(item))
                        {
                            BelvaZo.Core.HandleManager.SharesList.Remove(item);
                        }
                    }

                    AppShareMap.Remove(appId);
                }
            }
        }
        /// <summary>
        /// Mappings the share add.
        /// </summary>
        /// <param name="mapping">The mapping.</param>
        /// <exception cref="ArgumentNullException">mapping</exception>
        private void MappingShareAdd(Gizmo.DAL.Entities.Mapping mapping)
        {
            if (mapping == null)
            {
                throw new ArgumentNullException("mapping");
            }
                        
            lock (SHARE_OPERATION_LOCK)
            {
                var type = (BelvaZo.MountPointType)mapping.Type;
                bool is_movable = type.HasFlag(BelvaZo.MountPointType.Mounting) || type.HasFlag(BelvaZo.MountPointType.Mounting);
                // A mapping is shared only if its type has the Mounting flag and its options lack
                // Unmount. Otherwise any existing share for it is removed.
                bool is_mount = (!mapping.Options.HasFlag(BelvaZo.MappingFlags.Unmount)) && is_movable;
                var mapping_key = mapping.Id;
                bool mapping_exists = MappingShareMap.ContainsKey(mapping_key);
                if (is_mount)
                {
                    // The AccessReadOnly option gives read access; any other options give
                    // read-write.
                    var flags = mapping.Options.HasFlag(BelvaZo.MappingFlags.AccessReadOnly) ? System.IO.FileAccess.Read : System.IO.FileAccess.ReadWrite;
                    // A mapping that is already shared keeps its share id and only has its access
                    // level updated. Its source path is not changed.
                    if (mapping_exists)
                    {
                        var id = MappingShareMap[mapping.Id];

                        var account = BelvaZo.Core.HandleManager.SharesList.GetAccessList(id);
                        account.Access = flags;
                        return;
                    }

                    // A new mapping share gets an access list with AllowAny set and the chosen
                    // access level.
                    var access = new BelvaZo.Security.cyAccessList() { Access = flags, AllowAny = true };
                    int uid = BelvaZo.Core.HandleManager.SharesList.Add(mapping.Source, access);
                    MappingShareMap.Add(mapping_key, uid);
                }
                else
                {
                    // MappingShareRemove takes the same lock again, which the owning thread is
                    // allowed to do.
                    this.MappingShareRemove(mapping);
                }
            }
        }

        /// <summary>
        /// Mappings the share remove.
        /// </summary>
        /// <param name="mapping">The mapping.</param>
        /// <exception cref="ArgumentNullException">mapping</exception>
        private void MappingShareRemove(Gizmo.DAL.Entities.Mapping mapping)
        {
            if (mapping == null)
            {
                throw new ArgumentNullException("mapping");
            }
            lock (SHARE_OPERATION_LOCK)
            {
                // A mapping without a share is ignored.
                if (MappingShareMap.ContainsKey(mapping.Id))
                {
                    var id = MappingShareMap[mapping.Id];

                    MappingShareMap.Remove(mapping.Id);

                    BelvaZo.Core.HandleManager.SharesList.Remove(id);
                }
            }
        }
        /// <summary>
        /// Users the share add.
        /// </summary>
        /// <param name="userId">The user identifier.</param>
        /// <param name="userName">Name of the user.</param>
        /// <param name="dispatcher">The dispatcher.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">userName</exception>
        private void UserShareAdd(int userId, string userName, SharedLib.Dispatcher.IMessageDispatcher dispatcher)
        {
            // A null or whitespace name throws before the path is computed or the lock is taken.
            if (string.IsNullOrWhiteSpace(userName))
            {
                throw new ArgumentNullException("userName");
            }

            // The user's folder path is computed outside the lock.
            string path = GetUserBaseFolderPath(userName, false);

            lock (SHARE_OPERATION_LOCK)
            {
                // An existing user share is pointed at the current path and gets the dispatcher
                // added at most once. This way several connections of one user share a single id.
                if (UserShareMap.ContainsKey(userId))
                {
                    int id = UserShareMap[userId];
                    BelvaZo.Core.HandleManager.SharesList.Update(id, path);
                    BelvaZo.Security.cyAccessList access = BelvaZo.Core.HandleManager.SharesList.GetAccessList(id);
                    if (dispatcher != null && !access.Contains(dispatcher))
                    {
                        access.Add(dispatcher);
                    }
                }
                else
                {
                    // A new user share is read-write and starts with the given dispatcher, or with
                    // none if the dispatcher is null.
                    var access = new BelvaZo.Security.cyAccessList() { Access = System.IO.FileAccess.ReadWrite };
                    if (dispatcher != null)
                    {
                        access.Add(dispatcher);
                    }
                    int share = BelvaZo.Core.HandleManager.SharesList.Add(path, access);
                    UserShareMap.Add(userId, share);
                }
            }
        }
        /// <summary>
        /// Users the share remove.
        /// </summary>
        /// <param name="userId">The user identifier.</param>
        /// <param name="dispatcher">The dispatcher.</param>
        private void UserShareRemove(int userId, SharedLib.Dispatcher.IMessageDispatcher dispatcher)
        {
            lock (SHARE_OPERATION_LOCK)
            {
                int share_id;
                // The dispatcher is taken off the share's access list, and the share is removed
                // only once HasValidDispatchers is false. For example, a user connected through
                // two dispatchers keeps the share until both have been removed.
                if (UserShareMap.TryGetValue(userId, out share_id))
                {
                    BelvaZo.Security.cyAccessList acc = BelvaZo.Core.HandleManager.SharesList.GetAccessList(share_id);
                    if (dispatcher != null && acc.Contains(dispatcher))
                    {
                        acc.Remove(dispatcher);
                    }
                    if (!acc.HasValidDispatchers)
                    {
                        BelvaZo.Core.HandleManager.SharesList.Remove(share_id);
                        UserShareMap.Remove(userId);
                    }
                }
            }
        }
        private void OnSharesListVerifyAccess(object sender, BelvaZo.Security.VerifyAccessEventArgs e)
        {
            try
            {
                // Only failed access is logged; successful checks pass through silently.
                if (!e.Sucess)
                {
                    var host = HostComputerGet(e.Dispatcher);
                    // The host name comes from the host record when one is found, otherwise from
                    // the dispatcher. The user name is looked up only when the dispatcher has a
                    // current session user.
                    string hname = host != null ? host.Hostname : e.Dispatcher.Hostname;
                    bool usr_logged = TryGetCurrentSessionUserId(e.Dispatcher, out int usr_id);
                    string usrname = usr_logged ? UserGet(usr_id).Username : " Unknown";
                    // The detailed message is written only when the host record exists; otherwise
                    // a short message goes to the Secure category.
                    if (host != null)
                    {
                        LogAddError(string.Format("Path:{0} accessed with:{1} at:{2} with sucess:{3} by:{4} with user:{5} logged in:{6}",
                            e.Path, e.Access, e.TimeStamp, e.Sucess, hname, usrname, usr_logged), SharedLib.LogCategories.Secure);
                    }
                    else
                    {
                        LogAddError("Host not found during failed file access verification", SharedLib.LogCategories.Secure);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception raised while building the log entry is traced and not rethrown.
                TraceException(ex);
            }
        }
        #endregion

        public IntegrationLib.LoginResult UserLogin(int userId, int hostId)
        {
            // The action source is Shell, and null is passed for the remaining argument.
            return OnUserLogin(userId, hostId, null, SharedLib.UserSessionActionSource.Shell);
        }

        public IntegrationLib.LogoutResult UserLogout(int userId)
        {
            return OnUserLogout(userId, SharedLib.UserSessionActionSource.Shell);
        }

        public IntegrationLib.LoginResult UserMove(int userId, int hostId)
        {
            return OnUserMove(userId, hostId);
        }

        public LoginState GetUserLoginState(int userId)
        {
            // A user counts as logged in exactly while UserSessionGetActive returns a session.
            if (!IsUserLoggedIn(userId))
            {
                return LoginState.Logout;
            }
            return LoginState.Login;
        }

        public bool IsUserLoggedIn(int userId)
        {
            return UserSessionGetActive(userId) != null;
        }

        public bool IsUserLoggedOn(SharedLib.Dispatcher.IMessageDispatcher dispatcher)
        {
            // A null dispatcher throws. A dispatcher with no host record counts as not logged on.
            dispatcher.ThrowDispatcherNull();
            var host = HostComputerGet(dispatcher);
            if (host == null)
            {
                return false;
            }
            return IsUserLoggedOn(host.Id);
        }

        public bool IsUserLoggedOn(int hostId)
        {
            return Gizmo.DAL.Contexts.DefaultDbContext.RetryBeforeThrow(() => {
                using (var cx = new Gizmo.DAL.Contexts.DefaultDbContext())
                {
                    // Counts the sessions on the host whose state is in
                    // SessionStateHelper.ConditionLoggedOnHost; one such session is enough.
                    int count = cx.Sessions.Where(x => x.HostId == hostId && SessionStateHelper.ConditionLoggedOnHost.Contains(x.State)).Count();
                    return count > 0;
                }
            }, 10, 100, 1000);
        }

        public int? GetLoggedOnHostId(int userId)
        {
            var session = UserSessionGetActive(userId);
            if (session == null)
            {
                return null;
            }
            return session.HostId;
        }

        public Gizmo.DAL.Entities.Host GetLoggedOnHostEntry(int userId)
        {
            // Returns null when the user has no active session; otherwise returns the host record
            // for that session's HostId.
            int? host_id = GetLoggedOnHostId(userId);
            if (!host_id.HasValue)
            {
                return null;
            }
            return HostGet(host_id.Value);
        }

        #region IUserService

        public IEnumerable<UserMember> UserGet()
        {
            return this.UserGet(System.Linq.Expressions.Filter.Default);
        }

        public IEnumerable<UserMember> UserGet(IEnumerable<System.Linq.Expressions.Filter> filter)
        {
            // The filter is compiled to a delegate, so the Where below runs in memory over the
            // users and attributes loaded from the database, not in SQL.
            var lambda = System.Linq.Expressions.ExpressionBuilder.GetExpression<UserMember>(filter).Compile();
            using (Gizmo.DAL.Contexts.DefaultDbContext cx = GetDbNonProxyContext())
            {
                return cx.UsersMember.AsNoTracking().Include(x => x.Attributes).Where(lambda).ToResultSet(filter);
            }
        }

        public UserMember UserGet(int userId)
        {
            using (Gizmo.DAL.Contexts.DefaultDbContext cx = GetDbNonProxyContext())
            {
                // AsNoTracking returns the user with attributes untracked. SingleOrDefault gives
                // null when no user has the id.
                UserMember entry = cx.UsersMember.
                    AsNoTracking().
                    Include(x => x.Attributes).
                    Where(x => x.Id == userId).
                    SingleOrDefault();
                return entry;
            }
        }

        public UserMember UserGet(string username)
        {
            // A null or whitespace username throws before any query runs.
            if (string.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentNullException("username");
            }
            using (Gizmo.DAL.Contexts.DefaultDbContext cx = GetDbNonProxyContext())
            {
                // Usernames match regardless of case because both sides are lowercased, e.g.
                // Player1 finds player1.
                UserMember entry = cx.UsersMember.
                    AsNoTracking().
                    Include(x => x.Attributes).
                    Where(x => ((x.Username.ToLower() == username.ToLower()))).
                    SingleOrDefault();
                return entry;
            }
        }
        #endregion
    }
}
