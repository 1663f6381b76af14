/*
 * Logs registered users and new guests into sessions on hosts and then sets up the host side.
 * OnUserLogin runs user, host, group, slot, balance, age and reservation checks, then inside a
 * retried database delegate either reuses the user's active or locked session on the same host or
 * creates one. UserGuestLogin checks the host and a guest user group, then creates a new guest
 * user and session in the same way. Both pass the saved session to OnUserSessionCreated, which
 * runs batch files, configures the client dispatcher, may send an unlock with the user profile,
 * raises a state event and updates waiting lines. Failures are returned as LoginResult values
 * rather than thrown.
 */
#pragma warning disable SYSLIB0011

using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using IntegrationLib;
using NetLib;
using Serilog;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Configuration;
using SharedLib.Dispatcher;
using System;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using Gizmo.DAL.Contexts;

namespace ServerService
{
    public partial class Service
    {
        #region User Session Methods

        /// <summary>
        /// Performs host, account and other checks , logins into an existing account and returns login result.
        /// </summary>
        internal LoginResult OnUserLogin(int userId, int hostId, int? slot, UserSessionActionSource source = UserSessionActionSource.User, bool waitForClient = true)
        {
            try
            {
                // Slot-initiated logins are refused here outright, before any lookup.
                if (source == UserSessionActionSource.Slot)
                    return LoginResult.Failed;

                var user = UserGet(userId);
                if (user == null || user.IsDeleted)
                    return LoginResult.UserNotFound;
                if (user.IsDisabled)
                    return LoginResult.UserDisabled;
                
                bool isGuest = false;
                var guestUser = user as UserGuest;
                if (guestUser != null)
                {
                    // A guest that has joined is reported as not found rather than as a separate
                    // result.
                    if (guestUser.IsJoined)
                        return LoginResult.UserNotFound;
                    isGuest = true;
                }
                else
                {
                    guestUser = null;
                    isGuest = false;
                }

                var host = HostGet(hostId);
                if (host == null)
                    return LoginResult.HostNotFound;
                if (host.State.HasFlag(HostState.Disabled))
                    return LoginResult.AccessDeniedHost;
                if (host.IsDeleted)
                    return LoginResult.AccessDeniedHost;

                // check user settings when it's not receiptionist login
                if (source == UserSessionActionSource.User || source == UserSessionActionSource.Card)
                {
                    var group = UserGroupGetByUserId(userId);
                    if (group != null)
                    {
                        // The two flags give different results. A blocked user login returns
                        // AccessDeniedHost, while a blocked card login returns
                        // CardLoginNotAllowed.
                        if (source == UserSessionActionSource.User 
                            && group.Options.HasFlag(UserGroupOptionType.UserLoginNotAllowed))
                        {
                            return LoginResult.AccessDeniedHost;
                        }
                        else if (source == UserSessionActionSource.Card
                            && group.Options.HasFlag(UserGroupOptionType.CardLoginNotAllowed))
                        {
                            return LoginResult.CardLoginNotAllowed;
                        }
                    }
                }

                // Hosts that are not endpoints count as one session, so for a computer only slot 0
                // passes the check below.
                int hostMaximumSessions = (host as HostEndpoint)?.MaximumUsers ?? 1;
                if (hostMaximumSessions <= 0)
                    return LoginResult.HostPassiveForLogin;
                // Only the upper bound of the slot is checked here. Slots are zero-based, so with
                // MaximumUsers 4, slot 3 is accepted and slot 4 is rejected.
                if (slot.HasValue && slot.Value >= hostMaximumSessions)
                    return LoginResult.SlotUnavailable;

                int? hostGroupId = host.HostGroupId;

                int userGroupId = user.UserGroupId;
                // This check is skipped when the host has no host group.
                if (hostGroupId.HasValue && UserGroupHostIsDisallowedGet(userGroupId, hostGroupId.Value))
                    return LoginResult.AccessDeniedHost;

                // The host group is passed along, so the balance check can depend on where the
                // user logs in.
                var hasTime = UserHasTime(userId, hostGroupId);
                if (!hasTime)
                    return LoginResult.InsufficientBalance;
                
                // age limitation check, don't compare utcnow!
                if (UserAgeRestrictsLogin(user.BirthDate))
                    return LoginResult.AgeRestrictionFailed;

                // Card logins bypass the reservation check. For every other source, anything but
                // Pass is refused.
                if (source != UserSessionActionSource.Card)
                {
                    var passResult = ReservationPass(hostId, userId, null);
                    if (passResult != ReservationPassResult.Pass)
                        return LoginResult.AccessDeniedHost;
                }


                var computer = host as HostComputer;
                IMessageDispatcher dispatcher;
                if (computer != null)
                {
                    dispatcher = HostGetDispatcher(hostId);
                }
                else
                {
                    computer = default;
                    dispatcher = default;
                }


                UserSession userSession = null;
                LoginResult result = LoginResult.Success;

                // The delegate writes its outcome into the captured result and userSession locals,
                // which are read after the call returns. An early return inside it leaves result
                // at the failure value it set.
                Gizmo.DAL.Contexts.DefaultDbContext.RetryBeforeThrow(delegate
                {
                    using var context = GetDbNonProxyContext();
                    // Automatic change detection is off, so only explicitly added entities are
                    // saved.
                    context.ChangeTracker.AutoDetectChangesEnabled = false;

                    // save naked element so concurrency do not cause problem.
                    var dbHost = (from e in context.Hosts where e.Id == hostId select e).SingleOrDefault();
                    if (dbHost == null)
                    {
                        result = LoginResult.HostNotFound;
                        return;
                    }

                    // check if session is null
                    var session = (from us in context.Sessions
                                   where
                              us.UserId == userId &&
                              !us.IsDeleted &&
                              (us.State == SessionState.Active || us.State == SessionState.Locked)
                                   select us).FirstOrDefault();

                    bool createSession = false;
                    // No open session means a new one is created. Its slot defaults to 0 and its
                    // reservation time is set in UTC.
                    if (session == null)
                    {

                        session = new UserSession();

                        context.Sessions.Add(session);
                        session.UserId = userId;
                        session.HostId = hostId;
                        session.Slot = slot ?? 0;
                        session.ReservationTime = DateTime.UtcNow;
                        createSession = true;
                    }
                    else if (session.HostId != hostId)
                    {
                        result = LoginResult.Failed;
                        return;
                    }

                    if (createSession)
                    {
                        try
                        {
                            // The session is saved before ReservationSessionCreate, so the
                            // reservation call is made with the new row's Id.
                            context.SaveChanges();

                            // update reservation if any
                            if (hostGroupId.HasValue)
                                ReservationSessionCreate(session.Id, hostGroupId.Value);
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch
                        {
                            result = LoginResult.AccountCreationFailed;
                            return;
                        }
                    }
                    else
                    {
                        context.SaveChanges();
                    }

                    userSession = session;
                }, MOBILE_PHONE_LENGTH, 100, 1000);

                // OnUserSessionCreated runs for both new and reused sessions. It runs outside the
                // database delegate, so it is not repeated with the database work.
                if (result == LoginResult.Success)
                {
                    OnUserSessionCreated(userSession, source, default, waitForClient);
                }

                return result;
            }
            catch (Exception ex)
            {
                LogAddError("Login procedure failed.", ex, LogCategories.Service);
                return LoginResult.Exception;
            }
        }

        /// <summary>
        /// clientNotifyOverride, when set, replaces the source-based decision on whether to send
        /// the unlock request. waitForClient decides whether that request is awaited.
        /// </summary>
        private void OnUserSessionCreated(UserSession userSession, UserSessionActionSource source = UserSessionActionSource.User, bool? clientNotifyOverride = default, bool waitForClient = true)
        {
            if (userSession == null)
                throw new ArgumentNullException(nameof(userSession));

            int hostId = userSession.HostId;
            int userId = userSession.UserId;

            var user = UserGet(userId);            
            var userGroup = UserGroupGet(user.UserGroupId);
            if (user == null) throw new ArgumentException(nameof(userId), nameof(userId));

            var host = HostGet(userSession.HostId);
            if (host == null) throw new ArgumentException(nameof(hostId), nameof(hostId));
            var hostGroupId = host.HostGroupId;

            ClientDispatcher dispatcher = default;

            // Batch files always run for endpoints, but for other hosts only when the service
            // setting allows it.
            bool executeBatchFilesOnComputers = Configuration.Service.General.ExecuteBatchFilesOnComputers;

            if (executeBatchFilesOnComputers || host is HostEndpoint)
            {
                try
                {
                    // The power-on batch runs only when the active session count is exactly 1. The
                    // login batch runs on every call with the host number, slot and username.
                    // Batch errors are traced and never stop the login.
                    int sessionCount = GetActiveSessionCount(hostId);
                    if (sessionCount == 1)
                    {
                        ExecutePowerONBatch(host.Number);
                    }
                    ExecuteLoginBatch(host.Number, userSession.Slot, user.Username);
                }
                catch (Exception ex)
                {
                    TraceException(ex);
                }
            }

            if (host is HostComputer computer)
            {
                dispatcher = HostGetDispatcher(hostId);

                // Client setup happens only when the computer has a dispatcher that reports itself
                // valid.
                if (dispatcher != default && dispatcher.IsValid)
                {
                    // The principal ties the user's identity to this dispatcher, and the
                    // host-specific settings are pushed after it.
                    var identity = CreateIdentity(user);
                    var principal = new DispatcherPrincipal(dispatcher, identity);
                    dispatcher.SetPrincipal(principal);

                    var settings = GetSettingsForHost(computer);
                    dispatcher.SetSettings(settings);

                    // add share
                    if (!(user is UserGuest))
                    {
                        try
                        {
                            UserShareAdd(user.Id, user.Username, dispatcher);
                        }
                        catch (System.IO.DirectoryNotFoundException ex)
                        {
                            LogAddError("User share creation failed.", ex, LogCategories.Share);
                        }
                        catch (Exception ex)
                        {
                            LogAddError("User share creation failed.", ex, LogCategories.Service);
                        }
                    }

                    // UNLOCK REQUEST
                    bool clientNotify = false;
                    // User and Slot sources do not notify the client by default, and every other
                    // source does. For example, a Card login with clientNotifyOverride false sends
                    // no unlock.
                    switch (source)
                    {
                        case UserSessionActionSource.User:
                        case UserSessionActionSource.Slot:
                            break;
                        default:
                            clientNotify = true;
                            break;
                    }
                    if (clientNotifyOverride.HasValue)
                        clientNotify = clientNotifyOverride.Value;

                    if (clientNotify)
                    {
                        var profile = CreateUserProfile(user);
                        // Starts with no requested info. Guests keep None, because the flags below
                        // are only added for registered users.
                        var clientInfoOperation = UserInfoTypes.None;
                        Task task;
                        if (!(user is UserGuest))
                        {
                            using (var context = GetDbNonProxyContext())
                            {
                                var userGt = (from ug in context.UserGroups where ug.Id == user.UserGroupId select new
                                {
                                    ug.Name,
                                    DisallowLoginFromClient = ug.Options.HasFlag(UserGroupOptionType.UserLoginNotAllowed),
                                    ug.RequiredUserInfo
                                }).Single();

                                profile.GroupName = userGt.Name;
                                // The group's required user info is requested only when the user
                                // is flagged for personal info.
                                if (user.IsPersonalInfoRequested)
                                    clientInfoOperation |= userGt.RequiredUserInfo;

                                // find password existance
                                var hasPassword = (from cr in context.Credentials where cr.Id == userId && cr.Password != null select true).SingleOrDefault();
                                // NewPassword is requested only when there is no password and the
                                // group allows client login. For example, a group without
                                // UserLoginNotAllowed and a user with no stored password gives
                                // NewPassword and CanChangePassword true.
                                if (!hasPassword && !userGt.DisallowLoginFromClient)
                                    clientInfoOperation |= UserInfoTypes.NewPassword;

                                profile.CanChangePassword = !userGt.DisallowLoginFromClient && !hasPassword;
                            }
                        }

                        // send UserProfile
                        task = StartUserOperationAsync(dispatcher, SharedLib.Commands.UserOperations.Unlock, identity, profile, clientInfoOperation);
                        // The continuation only traces a faulted task. It does not change the
                        // login result.
                        task.ContinueWith((task) =>
                        {
                            if (task.IsFaulted)
                            {
                                TraceException(task.Exception);
                            }
                        });

                        // When waiting, the caller blocks until the client answers. Exceptions
                        // from Wait are swallowed, since the continuation already traces faults.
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
                else if (source == UserSessionActionSource.Card)
                {
                    // HasFlag with the combined value is true only when both the Locked and
                    // Shutdown bits are set. Only then is a wake packet sent to the computer's MAC
                    // address.
                    if (userSession.State.HasFlag(SessionState.Locked | SessionState.Shutdown))
                        NetTool.Wake(computer.MACAddress);
                }
            }
            else
            {
                // other job for hostendpoints.
                try
                {
                    // Hosts that are not computers get their device time set instead of client
                    // setup. Errors are only traced.
                    SetHostDevicesTime(hostId, default, false);
                }
                catch (Exception ex)
                {
                    TraceException(ex);
                }
            }

            // Raised for every host type after setup, as a change from Offline to Online.
            RaiseUserStateChangeEvent(new UserStateChangeEventArgs(userId, hostId, LoginState.Offline, LoginState.Online));
            OnPostUserLogin(userId, hostId, dispatcher, source);

            // remove user from waiting line
            try
            {
                // A missing setting counts as true, which removes the user from every waiting
                // line.
                var userWaitRemoveOnLogin = Configuration?.Global?.WaitingLine?.RemoveFromAllOnLogin ?? true;
                if (userWaitRemoveOnLogin)
                {
                    WaitingLineRemoveUser(userId);
                }
                else
                {
                    try
                    {
                        // Otherwise the user is removed only from the host group's line. A
                        // UserNotFound error there is ignored, since the user may not have been
                        // waiting.
                        if (hostGroupId.HasValue)
                        {
                            WaitingLineRemoveUser(userId, hostGroupId.Value);
                        }
                    }
                    catch (WaitingLineException ex) when (ex.ErrorCode == WaitingLineExceptionErrorCode.UserNotFound)
                    {

                    }
                }

                // If other entries are still waiting in this host group, an event is raised so
                // listeners see the updated line. Any failure in this block is logged and does not
                // undo the login.
                if (hostGroupId.HasValue)
                {
                    using var context = GetDbNonProxyContext();
                    if (context.Set<HostGroupWaitingLineEntry>()
                        .Where(ENTRY => ENTRY.State == WaitingLineState.Waiting)
                        .Where(ENTRY => ENTRY.HostGroupId == hostGroupId.Value)
                        .Any())
                    {
                        RaiseWaitingLineEvent(hostGroupId, context);
                    }
                }
            }
            catch (Exception ex)
            {
                LogAddError("Failed removing user from waiting line.", ex, LogCategories.Service);
            }
        }

        private void OnPostUserLogin(int userId, int hostId, IMessageDispatcher dispatcher, UserSessionActionSource source = UserSessionActionSource.User)
        {
        }

        /// <summary>
        /// Always creates a new guest user. userGroupId falls back to the host's default guest
        /// group, and allowNegative is not read in this method.
        /// </summary>
        internal LoginResult UserGuestLogin(int hostId, int? userGroupId, int? slot, bool? allowNegative = default, UserSessionActionSource source = UserSessionActionSource.User, bool waitForClient = true)
        {
            try
            {
                // Only sources other than User and Slot may create guest logins.
                if (source == UserSessionActionSource.User || source == UserSessionActionSource.Slot)
                    return LoginResult.Failed;

                var host = HostGet(hostId);
                if (host == null) return LoginResult.HostNotFound;
                if (host.State.HasFlag(HostState.Disabled)) return LoginResult.AccessDeniedHost;
                if (host.IsDeleted) return LoginResult.AccessDeniedHost;
                var hostEndpoint = host as HostEndpoint;
                var hostComputer = host as HostComputer;
                // Only endpoints and computers can take a guest login.
                if (hostEndpoint == null && hostComputer == null) return LoginResult.HostNotFound;

                int? guestGroupId = userGroupId ?? GetDefaultGuestGroup(hostId);

                if (!guestGroupId.HasValue)
                    return LoginResult.GuestUserGroupNotFound;

                var userGroup = UserGroupGet(guestGroupId.Value);

                if (userGroup == null)
                    return LoginResult.GuestUserGroupNotFound;

                // The chosen group must carry the Guest option, even when it was passed in
                // explicitly.
                if (!userGroup.Options.HasFlag(UserGroupOptionType.Guest))
                    return LoginResult.AccessDeniedHost;

                if (source == UserSessionActionSource.Card && userGroup.Options.HasFlag(UserGroupOptionType.CardLoginNotAllowed))
                    return LoginResult.CardLoginNotAllowed;

                // check if user has access to group
                int? hostGroupId = host.HostGroupId;
                if (hostGroupId.HasValue && UserGroupHostIsDisallowedGet(guestGroupId.Value, hostGroupId.Value))
                    return LoginResult.AccessDeniedHost;

                // Unlike OnUserLogin, negative slots are rejected too. For example, with
                // MaximumUsers 2 only slots 0 and 1 pass, and a computer accepts only slot 0.
                int hostMaximumSessions = (hostEndpoint as HostEndpoint)?.MaximumUsers ?? 1;
                if (hostMaximumSessions <= 0)
                    return LoginResult.AccessDeniedHost;
                if (slot.HasValue)
                {
                    if (slot.Value >= hostMaximumSessions)
                        return LoginResult.SlotUnavailable;
                    if (slot.Value < 0)
                        return LoginResult.SlotUnavailable;
                }

                // Starts as a failure, so any path that leaves the delegate without setting
                // Success reports AccessDeniedHost.
                var result = LoginResult.AccessDeniedHost;
                UserSession createdSession = default;
                UserGuest guestUser = default;
                bool createdNewGuest = false;
                IMessageDispatcher dispatcher = hostComputer != null ? HostGetDispatcher(hostId) : default;
                Gizmo.DAL.Contexts.DefaultDbContext.RetryBeforeThrow(delegate
                {
                    using var context = GetDbContext();
                    // guestUser is reset on each run of the delegate, so the value read later
                    // belongs to the last run.
                    guestUser = default;

                    context.ChangeTracker.AutoDetectChangesEnabled = false;

                    guestUser = new UserGuest { UserGroupId = guestGroupId.Value };
                    context.Users.Add(guestUser);
                    guestUser.LastLogon = DateTime.UtcNow;

                    // The guest user is saved first so its generated Id can be assigned to the
                    // session's UserId.
                    context.SaveChanges();
                    createdNewGuest = true;

                    var session = new UserSession();

                    context.Sessions.Add(session);
                    session.UserId = guestUser.Id;
                    session.HostId = hostId;
                    session.Slot = slot ?? 0;
                    session.ReservationTime = DateTime.UtcNow;

                    try
                    {
                        context.SaveChanges();

                        // update reservation if any
                        if (host.HostGroupId != default)
                            ReservationSessionCreate(session.Id, host.HostGroupId.Value);
                    }
                    catch
                    {
                        result = LoginResult.AccountCreationFailed;
                        return;
                    }

                    createdSession = session;
                    result = LoginResult.Success;
                }, MOBILE_PHONE_LENGTH, 100, 1000);

                if (result == LoginResult.Success)
                {
                    // After the delegate createdNewGuest is true, so the create hook runs for the
                    // new guest.
                    if (createdNewGuest)
                        OnPostUserCreate(guestUser);
                    else
                        OnPostUserUpdate(guestUser);

                    // The session change event is raised before OnUserSessionCreated, which then
                    // does the same host setup as a normal login.
                    RaiseUserSessionChange(createdSession.UserId, createdSession.HostId, createdSession.Slot, createdSession.State, createdSession.Span);

                    OnUserSessionCreated(createdSession, source, default, waitForClient);
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as LoginResult.Exception instead of being
                // thrown.
                LogAddError("Guest login failed.", ex, LogCategories.Service);
                return LoginResult.Exception;
            }
        }
        #endregion
    }
}
