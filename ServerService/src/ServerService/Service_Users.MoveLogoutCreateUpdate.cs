using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using System;
using IntegrationLib;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Security.Claims;

using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System.ComponentModel.Composition;
using SharedLib.Configuration;
using System.Transactions;
using Gizmo.Server.Services.Repositories;

namespace ServerService
{
    #region User Move

    public partial class Service
    {
        /// <summary>
        /// Moves the user's active session to hostId, to the requested slot or else the lowest free
        /// one. Validation failures return a LoginResult. Any exception is logged and returned as
        /// FailedDiagnosticsNotifyAdministrator. With waitForClient the call blocks on the client
        /// logout and login operations and ignores their errors. Guest reservations play no part in
        /// slot choice here.
        /// </summary>
        public IntegrationLib.LoginResult OnUserMove(int userId, int hostId, int? slot = null, bool waitForClient = false)
        {
            try
            {
                var user = UserGet(userId);
                if (user == null)
                    return LoginResult.InvalidUserId;

                var host = HostGet(hostId);
                if (host == null)
                    return LoginResult.InvalidHostId;

                // An out-of-service flag, a deleted host and a user group barred from the host
                // group all return HostOutOfService.
                if (host.State.HasFlag(HostState.OutOfService))
                    return LoginResult.HostOutOfService;

                if (host.IsDeleted)
                    return LoginResult.HostOutOfService;

                // Only a HostEndpoint has its own limit. Any other host gets exactly one slot, so
                // only slot 0 is valid there.
                int hostMaximumSessions = 1;

                var hostEndpoint = host as HostEndpoint;

                if (hostEndpoint != null)
                {
                    hostMaximumSessions = hostEndpoint.MaximumUsers;
                }

                // An endpoint with MaximumUsers 0 or below is rejected before any database work.
                if (hostMaximumSessions <= 0)
                    return LoginResult.InvalidMaximumUsers;

                // Valid slots run from 0 to MaximumUsers - 1. Example: MaximumUsers 4 accepts 0 to
                // 3 and rejects 4 and -1.
                if (slot != null)
                {
                    if (slot.Value >= hostMaximumSessions)
                        return LoginResult.InvalidSlot;

                    if (slot.Value < 0)
                        return LoginResult.InvalidSlot;
                }

                var userGroupId = user.UserGroupId;


                var hostGroupId = host.HostGroupId;
                if (hostGroupId.HasValue && UserGroupHostIsDisallowedGet(userGroupId, hostGroupId.Value))
                    return LoginResult.HostOutOfService;


                
                bool isGuest = false;
                var userGuest = user as UserGuest;
                if (userGuest != null)
                {
                    isGuest = true;
                }
                else
                {
                    userGuest = null;
                    isGuest = false;
                }

                var hostComputer = host as HostComputer;
                // A dispatcher is looked up only for computer hosts. It stays null for any other
                // host.
                ClientDispatcher dispatcher = null;
                if (hostComputer != null)
                {
                    dispatcher = HostGetDispatcher(host.Id);
                }
                else
                {
                    hostComputer = null;
                    dispatcher = null;
                }

                // These are written inside the retried delegate and read after it, so their values
                // come from the last attempt.
                int previousHostId = 0;
                int previousSlot = 0;
                int newSlot = 0;
                var result = LoginResult.Success;


                // The whole delegate can run more than once, so every attempt opens its own context
                // and sets result on every path.
                DefaultDbContext.RetryBeforeThrow(() =>
                {
                    result = LoginResult.Success;

                    using var context = GetDbNonProxyContext();
                    // Every early return disposes the transaction without Commit, so that attempt
                    // writes nothing.
                    using var trans = context.Database.BeginTransaction(System.Data.IsolationLevel.Serializable);

                    // the user's active session is the one that moves
                    var session = context.Sessions.Where(s => s.UserId == user.Id && s.State.HasFlag(SessionState.Active)).SingleOrDefault();
                    // SingleOrDefault above throws when more than one active session exists. If
                    // that escapes the retries, the outer catch returns
                    // FailedDiagnosticsNotifyAdministrator.
                    if (session == null)
                    {
                        result = LoginResult.Failed;
                        return;
                    }

                    previousHostId = session.HostId;
                    previousSlot = session.Slot;

                    // The same host with no requested slot, or with the same slot, is a no-op.
                    if (session.HostId == hostId && (slot == null || slot.Value == session.Slot))
                    {
                        result = LoginResult.SameUserInSameSlot;
                        return;
                    }

                    // Only active sessions on the target host count as used. The moving session
                    // itself is left out.
                    var usedSlots = context.Sessions.Where(s => s.HostId == hostId && s.Id != session.Id && s.State.HasFlag(SessionState.Active)).Select(s => s.Slot).ToList();
                    if (slot != null)
                    {
                        if (usedSlots.Contains(slot.Value))
                        {
                            result = LoginResult.ESlotAlreadyActive;
                            return;
                        }
                        newSlot = slot.Value;
                    }
                    else
                    {
                        //find first empty slot
                        var freeSlots = Enumerable.Range(0, hostMaximumSessions).Where(i => !usedSlots.Contains(i)).ToList();
                        // Example: MaximumUsers 3 with slots 0 and 2 active on the target gives
                        // free {1}, so newSlot is 1.
                        if (freeSlots.Count == 0)
                        {
                            result = LoginResult.ENoFreeSlots;
                            return;
                        }
                        newSlot = freeSlots[0];
                    }

                    // The existing session row is updated in place rather than a new one being
                    // created. SaveChanges precedes Commit inside the same transaction.
                    session.HostId = hostId;
                    session.Slot = newSlot;
                    context.SaveChanges();
                    trans.Commit();
                },
                10,
                100,
                1000);


                // Client and batch side effects run only after a committed move, outside the
                // transaction.
                if (result == LoginResult.Success)
                {
                    var prevHost = HostGet(previousHostId);
                    var prevHostComputer = prevHost as HostComputer;

                    // to prevhost
                    IMessageDispatcher prevHostDispatcher = null;
                    if (prevHostComputer != null)
                    {
                        prevHostDispatcher = HostGetDispatcher(previousHostId);
                    }

                    // The previous host's client is logged out only when that host is a computer
                    // with a valid dispatcher.
                    if (prevHostDispatcher != null && prevHostDispatcher.IsValid)
                    {
                        var prevHostTask = StartUserOperationAsync(prevHostDispatcher, SharedLib.Commands.UserOperations.Logout);
                        prevHostTask.ContinueWith(LogoutTaskCompletedHandler, new KeyValuePair<int, IMessageDispatcher>(user.Id, prevHostDispatcher));
                        if (waitForClient)
                        {
                            try
                            {
                                prevHostTask.Wait();
                            }
                            catch { }
                        }
                    }

                    var execBatchFile = Configuration.Service.General.ExecuteBatchFilesOnComputers;


                    // Batch files always run for an endpoint host. For other hosts they run only
                    // when the setting is on.
                    if (execBatchFile || prevHost is HostEndpoint)
                    {
                        try
                        {
                            ExecuteLogoutBatch(prevHost.Number, previousSlot, user.Username);

                            int hostSessionCount = GetActiveSessionCount(previousHostId);
                            if (hostSessionCount <= 0)
                                ExecutePowerOFFBatch(prevHost.Number);
                        }
                        catch (Exception e)
                        {
                            // Batch failures are only traced. The move still returns Success.
                            TraceException(e, "OnUserMove");
                        }
                    }

                    if (execBatchFile || host is HostEndpoint)
                    {
                        try
                        {
                            // A count of exactly 1 is taken to mean the moved user is the only
                            // session, so the host is powered on before the login batch.
                            if (GetActiveSessionCount(hostId) == 1)
                                ExecutePowerONBatch(host.Number);

                            ExecuteLoginBatch(host.Number, newSlot, user.Username);
                        }
                        catch (Exception e)
                        {
                            TraceException(e, "OnUserMove");
                        }
                    }
                }

                if (result == LoginResult.Success)
                {
                    if (hostComputer != null)
                    {
                        // A computer with a valid dispatcher gets the principal, profile, settings
                        // and login operation. Otherwise it is sent a wake packet by MAC address.
                        if (dispatcher != null && dispatcher.IsValid)
                        {
                            var identity = CreateIdentity(user);
                            var principal = new DispatcherPrincipal(dispatcher, identity);
                            dispatcher.SetPrincipal(principal);


                            var profile = CreateUserProfile(user);


                            ClientSettings settings;


                            using (var context = Current.GetDbNonProxyContext())
                            {
                                // Single throws if the user group is missing. The outer catch then
                                // returns FailedDiagnosticsNotifyAdministrator, although the move
                                // is already committed.
                                var group = context.UserGroups.Where(ug => ug.Id == user.UserGroupId)
                                                                   .Select(ug => new { ug.Name, DisallowLoginFromClient = ug.Options.HasFlag(UserGroupOptionType.DisallowLoginFromClient) })
                                                                   .Single();

                                profile.GroupName = group.Name;
                                profile.CanChangePassword = !group.DisallowLoginFromClient;
                            }
                            // Shares are created only for members. Share failures are logged and
                            // do not stop the login.
                            if (!isGuest)
                            {
                                try
                                {
                                    UserShareAdd(user.Id, user.Username, dispatcher);
                                }
                                catch (System.IO.DirectoryNotFoundException dex)
                                {
                                    LogAddError("User share creation failed.", dex, LogCategories.Drivers);
                                }
                                catch (Exception exc)
                                {
                                    LogAddError("User share creation failed.", exc, LogCategories.General);
                                }

                            }
                            settings = GetSettingsForHost(hostComputer);
                            dispatcher.SetSettings(settings);

                            var task = StartUserOperationAsync(dispatcher, SharedLib.Commands.UserOperations.Login, identity, profile);
                            task.ContinueWith((t) => LoginTaskCompletedHandler(t));
                            if (waitForClient)
                            {
                                try
                                {
                                    task.Wait();
                                }
                                catch { }
                            }
                        }
                        else
                        {
                            NetLib.NetTool.Wake(hostComputer.MACAddress);
                        }
                    }

                    // These post-move steps and the device-time updates run for every host type.
                    if (isGuest)
                        OnPostUserUpdate(userGuest);
                    OnPostUserMove(userId, hostId, previousHostId);

                    SetHostDevicesTime(previousHostId, null, false);

                    SetHostDevicesTime(hostId, null, true);

                }

                

                return result;
            }
            catch (Exception ex)
            {
                LogAddError("User move failed", ex);
                return LoginResult.FailedDiagnosticsNotifyAdministrator;
            }

        }

        private void OnPostUserMove(int userId, int newHostId, int oldHostId)
        {

        }

        #endregion

        #region User Logout

        /// <summary>
        /// Ends the user's logged-on session and then runs the host and client teardown. Returns
        /// InvalidUserId, NotLoggedIn, Success, or LogoutFailed when an exception escapes.
        /// </summary>
        internal IntegrationLib.LogoutResult OnUserLogout(int userId, UserSessionActionSource source = UserSessionActionSource.Other, bool waitForClient = true, UserLogoutFlags flags = UserLogoutFlags.None)
        {
            try
            {
                if (!this.UserExist(userId))
                    return LogoutResult.InvalidUserId;
                // Assigned on each attempt, so the value after the retries comes from the last
                // one.
                UserSession userSession = null;
                DefaultDbContext.RetryBeforeThrow(() =>
                {
                    // RequiresNew keeps this scope apart from any ambient transaction. The context
                    // is created inside the scope so its connection joins it.
                    using (var trans = new TransactionScope(TransactionScopeOption.RequiresNew, new TransactionOptions() { IsolationLevel = IsolationLevel.RepeatableRead }))
                    using (var context = GetDbNonProxyContext())
                    {
                        // SingleOrDefault throws if more than one session is in a logged-on state.
                        userSession = context.UserSessions.SingleOrDefault(us => us.UserId == userId && SessionStateHelper.ConditionLoggedOnHost.Contains(us.State));

                        // Returning without Complete rolls the scope back. Nothing was written,
                        // and the caller gets NotLoggedIn.
                        if (userSession == null)
                            return;

                        UserSessionSetState(userSession.Id, SessionState.Ended, context);
                        trans.Complete();
                    }

                    
                }, 10
                , 100,
                1000);

                
                if (userSession == null)
                    return LogoutResult.NotLoggedIn;

                // Teardown runs after the Ended state is committed, outside the transaction.
                OnUserSessionDestroyed(userSession, source, waitForClient: waitForClient, flags: flags);

                return LogoutResult.Success;
            }
            catch (Exception ex)
            {
                LogAddError("Logout procedure failed.", ex);
                return LogoutResult.LogoutFailed;
            }


        }

        
        /// <summary>
        /// Tells a computer host's client to enter or leave the grace period. Throws for a null
        /// session or an unknown user. Other host types get no message.
        /// </summary>
        private void OnUserSessionGrace(UserSession userSession, bool enter, int gracePeriodTime = 0, UserSessionActionSource source = UserSessionActionSource.Other, bool? clientNotifyOverride = null, bool waitForClient = true)
        {
            if (userSession == null)
                throw new ArgumentNullException(nameof(userSession));

            var userId = userSession.UserId;
            var user = this.UserGet(userId);
            if (user == null)
                throw new ArgumentException($"Invalid user id {userId}", nameof(userId));

            if (TraceEnabled)
                TraceMessage(
                    $"{nameof(OnUserSessionGrace)} [username: {user.Username}] [user id: {user.Id}] [source: {source}]");

            var hostId = userSession.HostId;
            var host = HostGet(userSession.HostId);
            IMessageDispatcher dispatcher = null;


            var hostComputer = host as HostComputer;
            if (hostComputer != null)
            {
                dispatcher = HostGetDispatcher(hostId);
                var task = StartUserOperationAsync(dispatcher, SharedLib.Commands.UserOperations.Grace, enter, gracePeriodTime);
                task.ContinueWith((task, state) =>
                {
                    if (task.IsFaulted)
                        TraceException(task.Exception);
                },new KeyValuePair<int, IMessageDispatcher>(userId, dispatcher));

                if (waitForClient)
                {
                    try
                    {
                        task.Wait();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Runs the teardown after a session has ended: billing resets, batch files, client logout
        /// and share removal, events and the waiting-line check. Throws for a null session or an
        /// unknown user or host.
        /// </summary>
        private void OnUserSessionDestroyed(UserSession userSession, UserSessionActionSource source = UserSessionActionSource.Other, bool? clientNotifyOverride = null, bool waitForClient = true, UserLogoutFlags flags = UserLogoutFlags.None)
        {
            if (userSession == null)
                throw new ArgumentNullException(nameof(userSession));

            var userId = userSession.UserId;
            var user = this.UserGet(userId);
            if (user == null)
                throw new ArgumentException($"Invalid user id {userId}", nameof(userId));

            if (TraceEnabled)
                TraceMessage($"{nameof(OnUserSessionDestroyed)} [username: {user.Username}] [user id: {user.Id}] [source: {source}]");

            var hostId = userSession.HostId;
            var host = HostGet(userSession.HostId);
            if (host == null)
                throw new ArgumentException($"Invalid host id {hostId}", nameof(hostId));

            var hostGroupId = host.HostGroupId;

            // The per-user negative-balance and billing-option overrides are cleared on every
            // logout.
            OnUserAllowNegativeBalance(userId, null);
            UserBillingOptionSet(userId, null);

            IMessageDispatcher dispatcher = null;

            var execBatchFile = Configuration.Service.General.ExecuteBatchFilesOnComputers;

            if (execBatchFile || host is HostEndpoint)
            {
                try
                {
                    ExecuteLogoutBatch(host.Number, userSession.Slot, user.Username);

                    int hostSessionCount = GetActiveSessionCount(hostId);
                    if (hostSessionCount <= 0)
                        ExecutePowerOFFBatch(host.Number);
                }
                catch (Exception e)
                {
                    TraceException(e, "OnUserSessionDestroyed");
                }
            }

            var hostComputer = host as HostComputer;
            if (hostComputer != null)
            {
                dispatcher = HostGetDispatcher(hostId);
                if (dispatcher != null && dispatcher.IsValid)
                {
                    bool clientNotify = false;
                    // Shutdown and Other do not notify the client, and every other source does.
                    // clientNotifyOverride, when given, wins over both.
                    switch (source)
                    {
                        case UserSessionActionSource.Shutdown:
                        case UserSessionActionSource.Other:
                            break;
                        default:
                            clientNotify = true;
                            break;
                    }

                    if (clientNotifyOverride != null)
                        clientNotify = clientNotifyOverride.Value;

                    // When clientNotify is false, the share is removed at once, with no check for
                    // guests.
                    if (clientNotify)
                    {
                        if (TraceEnabled)
                            TraceMessage($"{nameof(OnUserSessionDestroyed)} logging out from client [username {user.Username}] [user id {user.Id}]");

                        var task = StartUserOperationAsync(dispatcher, SharedLib.Commands.UserOperations.Logout, flags);
                        // The continuation removes a member's share and clears the principal after
                        // the logout operation ends, even if it faulted.
                        task.ContinueWith((task, state) =>
                        {
                            var objState = (KeyValuePair<int, IMessageDispatcher>)state;
                            if (!(user is UserGuest))
                            {
                                UserShareRemove(objState.Key, objState.Value);
                            }
                            dispatcher.SetPrincipal(null);
                            if (task.IsFaulted)
                                TraceException(task.Exception);
                        }, new KeyValuePair<int, IMessageDispatcher>(userId, dispatcher));
                        if (waitForClient)
                        {
                            try
                            {
                                task.Wait();
                            }
                            catch { }
                        }

                    }
                    else
                        UserShareRemove(userId, dispatcher);
                }
            }
            else
            {
                // Hosts that are not computers get the user's device time switched off. Failures
                // are traced.
                try
                {
                    SetHostDevicesTime(hostId, userId, false);
                }
                catch (Exception e)
                {
                    TraceException(e, "OnUserSessionDestroyed");
                }
            }

            // The state-change event is raised for every host type, whether or not the client was
            // reached.
            RaiseUserStateChangeEvent(new UserStateChangeEventArgs(userId, host.Id, LoginState.OK, LoginState.NotLoggedIn));

            OnPostUserLogOut(userId, hostId, dispatcher, source);


            try
            {
                // The waiting-line event is raised only when the host group has waiting entries.
                // Failures here are traced and do not affect the logout.
                if (hostGroupId != null)
                {
                    using (var context = GetDbNonProxyContext())
                    {
                        if (context.Set<HostGroupWaitingLineEntry>()
                                                                                                    .Where(ENTRY => ENTRY.HostGroupId == hostGroupId.Value)
                                                                                                    .Any())
                        {

                            this.RaiseWaitingLineEvent(hostGroupId, context);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                TraceException(e, "OnUserSessionDestroyed");
            }




        }

        private void OnPostUserLogOut(int userId, int hostId, IMessageDispatcher dispatcher, UserSessionActionSource source = UserSessionActionSource.Other)
        {


        }
        #endregion

        #region User Create

        /// <summary>
        /// Adds a member. A missing credential is replaced by an empty one so that a credential is
        /// saved with the user. The profile event is raised only after SaveChanges returns.
        /// </summary>
        private void OnUserCreate(UserMember user)
        {
            ThrowIfEntityNull(user);
            using (var context = GetDbNonProxyContext())
            {
                if (user.UserCredential == null) user.UserCredential = new UserCredential();
                context.UsersMember.Add(user);
                context.SaveChanges();
            }

            OnPostUserCreate(user);
        }
        private void OnPostUserCreate(UserMember user)
        {
            this.RaiseUserProfileChangeEvent(new UserProfileEventArgs(user.Id, user, UserChangeType.Added));
        }
        #endregion

        #region User Update

        /// <summary>
        /// Updates a member. Username, email, disabled-state and group changes go through their own
        /// handlers first. The rest of the given entity is saved as Modified, with the columns
        /// listed below kept at their stored values.
        /// </summary>
        private void OnUserUpdate(UserMember user)
        {
            ThrowIfEntityNull(user);

            var existingUser = this.UserGet(user.Id);

            // Compared without case. A case-only username change skips OnUserRename, but it is
            // still written by the Modified save below because Username is not excluded.
            if (String.Compare(existingUser.Username, user.Username, true) != 0)
            {
                this.OnUserRename(user.Id, user.Username);
            }

            if (String.Compare(existingUser.Email, user.Email, true) != 0)
            {
                this.OnUserSetEmail(user.Id, user.Email);
            }

            if (existingUser.IsDisabled != user.IsDisabled)
                this.OnUserSetDisabled(user.Id, user.IsDisabled);

            if (existingUser.UserGroupId != user.UserGroupId)
                this.OnUserSetGroup(user.Id, user.UserGroupId);

            using (var context = GetDbContext())
            {
                if (user.UserCredential == null) user.UserCredential = new UserCredential();
                // The credential shares the user's key.
                user.UserCredential.Id = user.Id;
                context.UsersMember.Attach(user);
                var entry = context.Entry(user);
                entry.State = EntityState.Modified;
                // These columns are left out of the update, so their stored values are kept
                // whatever the given entity holds.
                entry.Property(x => x.UserGroupId).IsModified = false;
                entry.Property(x => x.Email).IsModified = false;
                entry.Property(x => x.IsDisabled).IsModified = false;
                entry.Property(x => x.IsDeleted).IsModified = false;
                entry.Property(x => x.BillingOptions).IsModified = false;
                entry.Property(x => x.IsNegativeBalanceAllowed).IsModified = false;
                entry.Property(x => x.SmartCardUID).IsModified = false;
                entry.Property(x => x.DisabledDate).IsModified = false;
                entry.Property(x => x.EnableDate).IsModified = false;

                // A pending personal-info request is cleared by any update.
                if (existingUser.IsPersonalInfoRequested) {
                    user.IsPersonalInfoRequested = false;
                    entry.Property(x => x.IsPersonalInfoRequested).IsModified = true;
                }

                // The attached credential is marked Unchanged, so this update writes none of its
                // columns.
                context.Entry<UserCredential>(user.UserCredential).State = EntityState.Unchanged;

                context.SaveChanges();

                // Columns the update did not write are read back, so the entity passed to
                // OnPostUserUpdate carries the stored values.
                var row = context.UsersMember.Where(u => u.Id == user.Id).Select(u => new { u.IsNegativeBalanceAllowed, u.BillingOptions, u.Identification, u.SmartCardUID,u.IsDeleted }).SingleOrDefault();
                if (row != null)
                {
                    user.BillingOptions = row.BillingOptions;
                    user.IsNegativeBalanceAllowed = row.IsNegativeBalanceAllowed;
                    user.SmartCardUID = row.SmartCardUID;
                    user.Identification = row.Identification;
                    user.IsDeleted = row.IsDeleted;
                }
            }

            OnPostUserUpdate(user);

        }
        #endregion
    }
}
