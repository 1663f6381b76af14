/*
 * Reconciles the database session of a host computer with the login state its client reports, and
 * marks a host's session as interrupted when its connections are cleared. Both methods use a
 * database context with event caching switched on and a serializable transaction, and raise the
 * cached events only after the transaction block ends. The connect path runs on a background task
 * and may also send a logout command to the host, without waiting for it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SharedLib;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using System.Data;
using Microsoft.EntityFrameworkCore;

namespace ServerService
{
    public partial class Service
    {
        /// <summary>
        /// remoteIsLoggedIn is what the host reports, and userIdToLogin is the user the caller
        /// expects there; the work is queued with Task.Run, so this method returns before any
        /// database change is made.
        /// </summary>
        void OnProcessUserHostConnect(int hostId, bool remoteIsLoggedIn, bool allowLocalSession, int? userIdToLogin)
        {
            HostComputer hostComputer = HostGet(hostId) as HostComputer;

            // A null localUser means no login is expected, so a host that reports a logged-in user
            // will be told to log out.
            UserMember localUser = userIdToLogin.HasValue ? UserGet(userIdToLogin.Value) : null;
            var remoteLogout = false;
            UserSession activatedSession = null, terminatedSession = null, createdSession = null;
            // Any exception inside the task, such as SingleOrDefault finding more than one match,
            // faults the task and is passed to TraceException by the continuation at the end.
            Task.Run(() =>
            {
                using (var scope = GetDbNonProxyContext())
                {
                    // Caching defers the context's events until RaiseEventCache below, after the
                    // commit.
                    scope.IsEventsCached = true;
                    using (var dbContextTransaction = scope.Database.BeginTransaction(System.Data.IsolationLevel.Serializable))
                    {
                        // SingleOrDefault throws if more than one session on this host has the
                        // Active flag.
                        var localSession = scope.Sessions.SingleOrDefault(x => x.HostId == hostComputer.Id && x.State.HasFlag(SessionState.Active));
                        if (remoteIsLoggedIn)
                        {
                            if (localUser == null)
                            {
                                remoteLogout = true;
                                // The logout is fire-and-forget: only a fault is traced, and the
                                // database is not touched.
                                StartUserOperationAsync(HostGetDispatcher(hostId), SharedLib.Commands.UserOperations.Logout).ContinueWith(task => TraceException(task.Exception), TaskContinuationOptions.OnlyOnFaulted);
                                // This returns before Commit, but nothing has been written to the
                                // context at this point.
                                return;
                            }
                            if (localSession != null)
                            {
                                // The reported user already owns the host's session, so it is only
                                // reactivated when it is in any other state.
                                if (localSession.UserId == localUser.Id)
                                {
                                    var state = localSession.State;
                                    if (state != SessionState.Active)
                                    {
                                        UserSessionSetState(localSession.Id, SessionState.Active, scope);
                                    }
                                    activatedSession = localSession;
                                }
                                else if (localSession.UserId != localUser.Id)
                                {
                                    var state = localSession.State;
                                    // A different user holds this host's session, so that session
                                    // is set to Terminating; no session is created for the
                                    // reported user in this call.
                                    UserSessionSetState(localSession.Id, SessionState.Terminating, scope);
                                    terminatedSession = localSession;
                                }
                            }
                            else
                            {
                                // With no session on this host, the user's active session is
                                // searched for on any host; none leads to a new Active session on
                                // this host.
                                var session = scope.Sessions.SingleOrDefault(x => x.UserId == localUser.Id && x.State.HasFlag(SessionState.Active));
                                if (session == null)
                                {
                                    createdSession = UserSessionCreate(localUser.Id, hostComputer.Id, null, SessionState.Active, scope);
                                }
                                else
                                {
                                    // The user is already active on another host, so this host is
                                    // told to log out rather than opening a second session.
                                    if (session.HostId != hostComputer.Id)
                                    {
                                        remoteLogout = true;
                                        StartUserOperationAsync(HostGetDispatcher(hostId), SharedLib.Commands.UserOperations.Logout).ContinueWith(task => TraceException(task.Exception), TaskContinuationOptions.OnlyOnFaulted);
                                    }
                                    else if (session.HostId == hostComputer.Id)
                                    {
                                        var state = session.State;
                                        if (state != SessionState.Active)
                                        {
                                            UserSessionSetState(session.Id, SessionState.Active, scope);
                                        }
                                        activatedSession = session;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The host reports no logged-in user, so the outcome depends only on
                            // the state of the session it still holds.
                            if (localSession != null)
                            {
                                var state = localSession.State;
                                switch (state)
                                {
                                    case SessionState.Interrupted:
                                        localUser = UserGet(localSession.UserId);
                                        // && binds tighter than ||, so this reads as (member, not
                                        // null, member relogin on) or (guest, guest relogin on);
                                        // for example, a guest with only AutomaticReloginMembers
                                        // set is terminated.
                                        if (localUser != null && Configuration.Service.General.AutomaticReloginMembers && !(localUser is UserGuest) || Configuration.Service.General.AutomaticReloginGuests && localUser is UserGuest)
                                        {
                                            UserSessionSetState(localSession.Id, SessionState.Active, scope);
                                            activatedSession = localSession;
                                        }
                                        else
                                        {
                                            UserSessionSetState(localSession.Id, SessionState.Terminating, scope);
                                            terminatedSession = localSession;
                                        }
                                        break;
                                    // A session queued for this host is activated now that the
                                    // host is connected.
                                    case SessionState.HostQueued:
                                        UserSessionSetState(localSession.Id, SessionState.Active, scope);
                                        activatedSession = localSession;
                                        break;
                                    // Any other state of the host's session is ended by setting it
                                    // to Terminating.
                                    default:
                                        UserSessionSetState(localSession.Id, SessionState.Terminating, scope);
                                        terminatedSession = localSession;
                                        break;
                                }
                            }
                        }
                        // The commit comes after all state changes so they are stored together
                        // under the serializable isolation.
                        dbContextTransaction.Commit();
                    }
                    scope.IsEventsCached = false;
                    scope.RaiseEventCache();
                }
            }).ContinueWith(task => TraceException(task.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }
        void ClearUserHostConnections(int hostId)
        {
            HostComputer hostComputer = HostGet(hostId) as HostComputer;

            using (var scope = GetDbNonProxyContext())
            {
                scope.IsEventsCached = true;
                using (var dbContextTransaction = scope.Database.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    // Only Id and State are projected, which is all the check below needs;
                    // SingleOrDefault throws if more than one active session matches the host.
                    var session = scope.Sessions.Where(x => x.HostId == hostComputer.Id && x.State.HasFlag(SessionState.Active)).Select(session => new { Id = session.Id, State = session.State }).SingleOrDefault();
                    if (session != null)
                    {
                        // A session that is already Interrupted is left as it is, so clearing it
                        // twice does not set its state again.
                        if (session.State != SessionState.Interrupted)
                        {
                            UserSessionSetState(session.Id, SessionState.Interrupted, scope);
                        }
                    }
                    dbContextTransaction.Commit();
                }
                // Events cached during the transaction are raised here, after it has been
                // committed and disposed.
                scope.IsEventsCached = false;
                scope.RaiseEventCache();
            }
        }
    }
}
