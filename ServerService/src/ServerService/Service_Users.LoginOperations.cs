/*
 * Handles three session operations on a host: automatic login of an existing user or guest, manual
 * login of a guest that GetGuest picks or creates, and moving a user to another host. Each
 * operation opens its own database context and works out which slots are taken from two sources:
 * active sessions on the host and slots that guests have reserved. It then checks a requested slot
 * or picks a free one and writes the session or reservation. Both login methods do this inside a
 * serializable transaction. Each method ends in a finally block that queues a response carrying
 * its result code, so early returns and caught exceptions still report a code.
 */
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using IntegrationLib;
using SharedLib;
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;

namespace ServerService
{
    public partial class Service
    {
        /// <summary>
        /// Starts a session for userId on the host, using the requested slot or else a free one.
        /// The outcome reaches the caller only through the response queued in the finally block.
        /// </summary>
        void UserLoginAutomatic(int userId, int hostId, int? slot, UserSessionActionSource source)
        {
            // Stays EUnknown when the host is missing or an exception is caught, because neither
            // path assigns a result before leaving.
            LoginResult result = LoginResult.EUnknown;

            try
            {
                // Guest status decides which slots count as taken. Guests also respect other
                // guests' reservations, while regular users only respect active sessions.
                bool isGuest = UserGuestExists(userId, out UserGuest guestUser);

                int? hostGroupId;
                int hostMaximumSessions;
                HostComputer? hostComputer;
                // Only the host's group, session limit and computer subtype are kept. This
                // short-lived context is disposed before the main work opens its own.
                using (var hostDb = GetDbNonProxyContext())
                {
                    var host = hostDb.Hosts.Find(hostId);
                    if (host == null)
                        return;
                    hostGroupId = host.HostGroupId;
                    hostMaximumSessions = host.MaximumSessions;
                    // Null for hosts that are not HostComputer entities. Only computers can start
                    // in PendingStart below.
                    hostComputer = host as HostComputer;
                }
                var dispatcher = HostGetDispatcher(hostId);
                UserSession? userSession = null;

                DefaultDbContext? db = null;
                try
                {
                    using (var dbInner = GetDbNonProxyContext())
                    {
                        db = dbInner;
                        // The flag is set before any change and is only cleared after the commit,
                        // where RaiseEventCache is called. A return from inside the transaction
                        // skips both.
                        db.IsEventsCached = true;

                        // Only card reader logins must pass WaitingLinePass for the host's group.
                        // Hosts with no group skip the check.
                        if (source == UserSessionActionSource.CardReader && hostGroupId != null && !WaitingLinePass(userId, hostGroupId.Value, db))
                        {
                            result = LoginResult.EWaitingLinePass;
                            return;
                        }

                        // These queries are only composed here. They run against the database when
                        // ToList is called inside the transaction.
                        IQueryable<UserSession> HostSessions = db.Sessions.Where(session => session.HostId == hostId);
                        IQueryable<UserSession> ActiveHostSessions = HostSessions.Where(session => session.State.HasFlag(SessionState.Active));
                        IQueryable<UserGuest> ReservedGuestSlots = db.UsersGuest.Where(x => x.IsReserved).Where(x => x.ReservedHostId == hostId).Where(x => x.ReservedSlot != null);

                        // Serializable isolation keeps the slot reads consistent with the insert
                        // below until commit. An early return disposes the transaction without
                        // committing it.
                        using (var lockSessionStateTask = db.Database.BeginTransaction(IsolationLevel.Serializable))
                        {
                            // An active session on any host blocks a new login with EActive. If
                            // more than one row matches, SingleOrDefault throws and the catch
                            // leaves EUnknown.
                            var session = db.Sessions.Where(session => session.UserId == userId).Where(session => session.State.HasFlag(SessionState.Active)).Select(session => new { session.Id, session.HostId }).SingleOrDefault();
                            if (session != null)
                            {
                                result = LoginResult.EActive;
                                return;
                            }

                            //Get Used Slots from ActiveHostSessions along with ReservedGuestSlots
                            var activeSlots = ActiveHostSessions.Select(session => session.Slot).ToList();

                            // The cast to int relies on the query filter, which keeps only
                            // non-null reserved slots.
                            var guestReservedSlots = ReservedGuestSlots.Select(x => new { UserId = x.Id, Slot = (int)x.ReservedSlot }).ToList();

                            // The caller's own reservation is left out so a guest can take back
                            // its slot. For example, active slots {0} plus reservations {2 by this
                            // guest, 3 by another} give used slots {0, 3}.
                            var unionList = activeSlots.Select(activeSlot => activeSlot)
                                                        .Union(guestReservedSlots.Where(x => x.UserId != userId).Select(x => x.Slot))
                                                        .Distinct();

                            IEnumerable<int>? freeSlots = null;

                            // An explicit slot is only checked for conflicts, not against the
                            // host's maximum.
                            if (slot != null)
                            {
                                if (isGuest)
                                {
                                    if (unionList.Any(usedSlot => usedSlot == slot.Value))
                                    {
                                        result = LoginResult.ESlotAlreadyActive;
                                        return;
                                    }
                                }
                                else if (activeSlots.Any(usedSlot => usedSlot == slot.Value))
                                {
                                    result = LoginResult.ESlotAlreadyActive;
                                    return;
                                }
                            }
                            else
                            {
                                // Candidates run from 0 to MaximumSessions-1. With a maximum of 4
                                // and used slots {0, 3}, slots 1 and 2 are free. A maximum of 0
                                // yields ENoFreeSlots.
                                if (isGuest)
                                    freeSlots = Enumerable.Range(0, hostMaximumSessions).Where(rangeSlot => !unionList.Any(usedSlot => usedSlot == rangeSlot));
                                else
                                    freeSlots = Enumerable.Range(0, hostMaximumSessions).Where(rangeSlot => !activeSlots.Any(usedSlot => usedSlot == rangeSlot));

                                if (freeSlots.Count() <= 0)
                                {
                                    result = LoginResult.ENoFreeSlots;
                                    return;
                                }
                            }

                            // When no slot is requested, the lowest free slot is taken.
                            int sessionSlot = slot != null ? slot.GetValueOrDefault() : freeSlots.First();

                            // A guest without a requested slot prefers its own reservation if that
                            // slot is still free. For example, free slots {1, 2} with a
                            // reservation on 2 give slot 2 instead of 1.
                            if (isGuest && slot == null)
                            {
                                var reservedSlot = guestReservedSlots.FirstOrDefault(x => x.UserId == userId);

                                if (reservedSlot != null && freeSlots.Any(freeSlot => freeSlot == reservedSlot.Slot))
                                    sessionSlot = reservedSlot.Slot;
                            }

                            SessionState sessionState = SessionState.Active;
                            // Non-computer hosts always start Active. Computers start PendingStart
                            // unless their dispatcher exists and is valid.
                            if (hostComputer != null)
                                sessionState = dispatcher?.IsValid != true ? SessionState.PendingStart : SessionState.Active;

                            // The user id goes in as the last argument only for card reader
                            // logins; other sources pass null.
                            userSession = UserSessionCreate(userId, hostId, sessionSlot, sessionState, db, source == UserSessionActionSource.CardReader ? (int?)userId : null);

                            if (isGuest)
                            {
                                // The guest is reloaded through this context so the reservation
                                // change is saved inside the same transaction.
                                guestUser = db.UsersGuest.Find(userId);
                                guestUser.IsReserved = true;
                                guestUser.ReservedHostId = hostId;
                                guestUser.ReservedSlot = sessionSlot;

                                // Each reservation column is marked modified explicitly before
                                // SaveChanges.
                                db.Entry(guestUser).Property(x => x.IsReserved).IsModified = true;
                                db.Entry(guestUser).Property(x => x.ReservedHostId).IsModified = true;
                                db.Entry(guestUser).Property(x => x.ReservedSlot).IsModified = true;
                                db.SaveChanges();
                            }

                            // The commit comes after both the session and the reservation have
                            // been written.
                            lockSessionStateTask.Commit();
                        }

                        // Reached only after the commit, so the cached events are raised for
                        // committed changes.
                        db.IsEventsCached = false;
                        db.RaiseEventCache();
                    }

                    // Success is reported only if UserSessionCreate returned a session.
                    if (userSession != null)
                        result = LoginResult.ESuccess;
                }
                catch (Exception EWrapper)
                {
                    TraceException(EWrapper, "UserLoginAutomatic");
                }
            }
            finally
            {
                // Runs on every exit, including early returns and caught exceptions, carrying
                // whatever result was set.
                SendToEventsSendQueue(ServerAgentResponse.CreateUserLoginAutomatic111Response(hostId, userId, result));
            }
        }

        /// <summary>
        /// The session is created for the guest id that GetGuest returns, not for userId; userId is
        /// only echoed in the response.
        /// </summary>
        void UserLoginManual(int userId, int hostId, int? slot, int? userGroupId, bool? allowNegative, UserSessionActionSource source)
        {
            LoginResult result = LoginResult.EUnknown;

            try
            {
                Host? host;
                using (var hostDb = GetDbNonProxyContext())
                {
                    // The whole host is kept because HostGroupId is needed later for the balance
                    // lookup.
                    host = hostDb.Hosts.Find(hostId);
                }
                if (host == null)
                    return;

                int hostMaximumSessions = host.MaximumSessions;
                var hostComputer = host as HostComputer;
                var dispatcher = HostGetDispatcher(hostId);

                DefaultDbContext? db = null;
                try
                {
                    using (var dbInner = GetDbNonProxyContext())
                    {
                        db = dbInner;
                        db.IsEventsCached = true;

                        IQueryable<UserSession> HostSessions = db.Sessions.Where(session => session.HostId == hostId);
                        IQueryable<UserSession> ActiveHostSessions = HostSessions.Where(session => session.State.HasFlag(SessionState.Active));

                        IQueryable<UserGuest> ReservedGuestSlots = db.UsersGuest.Where(x => x.IsReserved).Where(x => x.ReservedHostId == hostId).Where(x => x.ReservedSlot != null);

                        using (var lockSessionStateTask = db.Database.BeginTransaction(IsolationLevel.Serializable))
                        {
                            var activeSlots = ActiveHostSessions.Select(session => session.Slot).ToList();
                            var reservedSlots = ReservedGuestSlots.Select(x => (int)x.ReservedSlot).ToList();
                            // Unlike automatic login, every guest reservation on the host counts
                            // as used, with no exclusion for the caller.
                            IEnumerable<int> usedSlots = activeSlots.Union(reservedSlots).Distinct();

                            IEnumerable<int>? freeSlots = null;

                            if (slot != null)
                            {
                                if (usedSlots.Any(usedSlot => usedSlot == slot.Value))
                                {
                                    result = LoginResult.ESlotAlreadyActive;
                                    return;
                                }
                            }
                            else
                            {
                                // For example, a maximum of 3 with used slots {1} leaves free
                                // slots 0 and 2. A maximum of 0 gives ENoFreeSlots.
                                var range = Enumerable.Range(0, hostMaximumSessions);

                                freeSlots = range.Where(rangeSlot => !usedSlots.Any(usedSlot => usedSlot == rangeSlot));
                                if (freeSlots.Count() <= 0)
                                {
                                    result = LoginResult.ENoFreeSlots;
                                    return;
                                }
                            }

                            // The slot checks above run first, so a full host fails before any
                            // guest work. A null id means no guest may be added.
                            int? guestId = GetGuest(hostId, userGroupId, allowNegative, db, out UserGuest guestUser, out bool createdNewGuest);
                            if (guestId == null)
                            {
                                result = LoginResult.ENoAllowedToAddGuest;
                                return;
                            }

                            // Single throws unless exactly one balance entry comes back; the catch
                            // then leaves EUnknown.
                            var balance = UserBalanceGet(guestId, host.HostGroupId, db).Single().Value;

                            //Check user balance
                            var negCredTime = balance.AvailableCreditedTime;
                            // A null AvailableCreditedTime skips this check. Any value below 1,
                            // such as 0 or -5, is rejected.
                            if (negCredTime != null && negCredTime < 1)
                            {
                                result = LoginResult.ENoAllowedNegBalance;
                                return;
                            }

                            int sessionSlot = slot != null ? slot.GetValueOrDefault() : freeSlots.First();
                            var sessionState = SessionState.Active;

                            // PendingStart applies only to operator panel logins on computers
                            // whose dispatcher is missing or invalid. All other cases start
                            // Active.
                            if (source == UserSessionActionSource.OperatorPanel && hostComputer != null)
                            {
                                if (dispatcher == null || dispatcher.IsValid != true)
                                    sessionState = SessionState.PendingStart;
                            }

                            // The last argument is always null here.
                            var createdSession = UserSessionCreate(guestId.Value, hostId, sessionSlot, sessionState, db, null);


                            // The guest from GetGuest is marked as reserving this host and slot.
                            // The explicit IsModified marks make SaveChanges write those three
                            // columns.
                            guestUser.IsReserved = true;
                            guestUser.ReservedHostId = hostId;
                            guestUser.ReservedSlot = sessionSlot;

                            db.Entry(guestUser).Property(x => x.IsReserved).IsModified = true;
                            db.Entry(guestUser).Property(x => x.ReservedHostId).IsModified = true;
                            db.Entry(guestUser).Property(x => x.ReservedSlot).IsModified = true;
                            db.SaveChanges();

                            lockSessionStateTask.Commit();
                            // Set only after Commit returns, so an exception during commit leaves
                            // EUnknown.
                            result = LoginResult.ESuccess;
                        }

                        // Events gathered during this call are cleared rather than raised. Returns
                        // from inside the transaction skip this line.
                        db.ClearEventCache();
                    }
                }
                catch (Exception EWrapper)
                {
                    TraceException(EWrapper, "UserLoginManual");
                }
            }
            finally
            {
                // Queued on every exit with the manual login result.
                SendToEventsSendQueue(ServerAgentResponse.CreateUserLoginManual112Response(hostId, userId, result));
            }
        }

        /// <summary>
        /// Moves a user's active session, or a guest's reservation, to a slot on another host. It
        /// then messages the dispatchers of both the old and the new host.
        /// </summary>
        void UserMove(int userId, int hostId, int? slot)
        {
            MoveResult result = MoveResult.EUnknown;
            try
            {
                bool isGuest = UserGuestExists(userId, out _);

                DefaultDbContext? db = null;
                try
                {
                    using (var dbInner = GetDbNonProxyContext())
                    {
                        db = dbInner;

                        //Find Current Host
                        var hostCurrent = db.Sessions.Where(session => session.UserId == userId).Where(session => session.State.HasFlag(SessionState.Active)).Select(session => new { session.HostId }).SingleOrDefault();
                        if (hostCurrent == null)
                        {
                            result = MoveResult.ECouldNotMove;
                            return;
                        }

                        var hostRequsted = db.Hosts.Where(host => host.Id == hostId).Select(host => new { host.HostGroupId, host.MaximumSessions }).SingleOrDefault();
                        if (hostRequsted == null)
                        {
                            result = MoveResult.ECouldNotMove;
                            return;
                        }
                        // A MaximumSessions of 0 falls back to Settings.MaxSessions. For example,
                        // with a setting of 4, slots 0 to 3 become candidates.
                        var maximumSessions = hostRequsted.MaximumSessions != 0 ? hostRequsted.MaximumSessions : Settings.MaxSessions;

                        int hostCurrentId = hostCurrent.HostId;
                        IQueryable<UserSession> HostSessions = db.Sessions.Where(session => session.HostId == hostId);
                        IQueryable<UserSession> ActiveHostSessions = HostSessions.Select(session => session).Where(session => session.State.HasFlag(SessionState.Active));

                        IQueryable<UserGuest> ReservedGuestSlots = db.UsersGuest.Where(x => x.IsReserved).Where(x => x.ReservedHostId == hostId).Where(x => x.ReservedSlot != null);

                        IEnumerable<int>? freeSlots = null;

                        var activeSlots = ActiveHostSessions.Select(session => session.Slot).ToList();
                        var guestReservedSlots = ReservedGuestSlots.Select(x => new { UserId = x.Id, Slot = (int)x.ReservedSlot }).ToList();
                        var unionList = activeSlots.Select(activeSlot => activeSlot)
                                                   .Union(guestReservedSlots.Where(x => x.UserId != userId).Select(x => x.Slot))
                                                   .Distinct();

                        // Failures here set the result without returning, so the write block below
                        // is skipped by its EUnknown check.
                        if (slot != null)
                        {
                            if (isGuest)
                            {
                                if (unionList.Any(usedSlot => usedSlot == slot.Value))
                                    result = MoveResult.ECouldNotMove;
                            }
                            else if (activeSlots.Any(usedSlot => usedSlot == slot))
                                result = MoveResult.ECouldNotMove;
                        }
                        else
                        {
                            // For an automatic pick, both guests and regular users avoid other
                            // guests' reservations.
                            freeSlots = Enumerable.Range(0, maximumSessions).Where(rangeSlot => !unionList.Any(usedSlot => usedSlot == rangeSlot));
                            if (freeSlots.Count() <= 0)
                                result = MoveResult.ECouldNotMove;
                        }

                        if (result == MoveResult.EUnknown)
                        {
                            // From here on, slot holds the chosen value for either the reservation
                            // or the session.
                            slot = slot != null ? slot.GetValueOrDefault() : freeSlots.First();

                            // The transaction begins after the slot was chosen, so the reads above
                            // run outside it. It is disposed when this block ends.
                            using var lockSessionStateTask = db.Database.BeginTransaction(IsolationLevel.Serializable);

                            // For a guest, only the reservation moves; the session row is not
                            // updated here.
                            if (isGuest)
                            {
                                var guestUser = db.UsersGuest.Find(userId);
                                var oldReservedHostId = guestUser.ReservedHostId;
                                var oldReservedSlot = guestUser.ReservedSlot;
                                guestUser.ReservedHostId = hostId;
                                guestUser.ReservedSlot = slot;

                                // The old slot is cleaned up only when the guest held both a
                                // reserved host and a reserved slot.
                                if(oldReservedHostId != null && oldReservedSlot != null)
                                    OnUserMoveOutCleanup((int)oldReservedHostId, (int)oldReservedSlot);    
                            }
                            else
                            {
                                // Cleanup runs with the session's old host and slot before they
                                // are overwritten.
                                var session = db.Sessions.Where(session => session.UserId == userId).Where(session => session.State.HasFlag(SessionState.Active)).SingleOrDefault();
                                OnUserMoveOutCleanup(session.HostId, session.Slot);
                                session.HostId = hostId;
                                session.Slot = slot.Value;
                            }

                            db.SaveChanges();

                            // The transfer runs in the background and is not awaited. A fault is
                            // traced only when tracing is enabled and never changes the result.
                            Task.Run(() => OnUserMoveTransfer(userId, hostCurrentId, hostId)).ContinueWith(task =>
                            {
                                if (task.IsFaulted && TraceEnabled)
                                {
                                    TraceException(task.Exception, "OnUserMove");
                                }
                            });

                            //Inform Previous Host Client to be watching for changes
                            var clientDispatcher = HostGetDispatcher(hostCurrentId);
                            if(clientDispatcher != null)
                            {
                                clientDispatcher.DispatchMessage("SESSION_INACTIVE", null);
                                clientDispatcher.Dispose();
                            }

                            //Inform New Host Client to be watching for changes
                            clientDispatcher = HostGetDispatcher(hostId);
                            if (clientDispatcher != null)
                            {
                                clientDispatcher.DispatchMessage("SESSION_INACTIVE", null);
                                clientDispatcher.Dispose();
                            }

                            // The commit comes after both notifications. Success is set only if
                            // the commit returns.
                            lockSessionStateTask.Commit();
                            result = MoveResult.ESuccess;
                        }
                    }
                }
                catch (Exception EWrapper)
                {
                    TraceException(EWrapper, "UserMove");
                }
            }
            finally
            {
                // Queued on every exit, carrying the move result for the requested host and user.
                SendToEventsSendQueue(ServerAgentResponse.CreateUserMove112Response(hostId, userId, result));
            }
        }
    }
}
