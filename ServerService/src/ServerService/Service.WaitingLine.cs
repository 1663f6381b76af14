/*
 * Manages per host group waiting lines for users: checks whether a user may take a host now, moves
 * an entry to a new position, adds users and reads queue information. Write paths run inside
 * DefaultDbContext.RetryBeforeThrow with a fresh non-proxy context and a serializable transaction,
 * so each retry repeats the whole attempt, context included. While the transaction runs, context
 * events are cached through IsEventsCached and raised after commit, followed by
 * RaiseWaitingLineEvent. Overloads without a context open and dispose their own; overloads taking
 * cx leave the context to the caller.
 */
using Gizmo;
using Gizmo.Server.Exceptions;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Serilog.Core;
using SharedLib;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using System.Runtime;

#nullable enable
namespace ServerService
{
#pragma warning disable CS0618
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, Gizmo.Server.Services.IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
#pragma warning restore CS0618
    {
        /// <summary>
        /// Returns true when the user may proceed without waiting in the host group; checks run
        /// from cheapest exit to the full queue estimate, and the first passing one returns.
        /// </summary>
        public bool WaitingLinePass(int userId, int hostGroupId, DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);

            // Both settings fall back when configuration or any nested section is missing: the
            // grace period is off and its length is zero minutes.
            bool ENABLE_LOGOUT_GRACE_PERIOD = Configuration?.Global?.WaitingLine?.EnableLogoutGreacePeriod ?? false;
            double LOGOUT_GRACE_PERIOD = Configuration?.Global?.WaitingLine?.LogoutGracePeriod ?? 0;

            if (ENABLE_LOGOUT_GRACE_PERIOD)
            {
                // Takes the most recent logout change for the user by highest Id, not by
                // CreatedTime; null when the user has no logout change.
                var LAST_SESSION_CHANGE_TIME = cx.SessionsChanges.AsNoTracking().OrderByDescending(SESSION_CHANGE => SESSION_CHANGE.Id).Where(SESSION_CHANGE => SESSION_CHANGE.UserId == userId).Where(SESSION_CHANGE => SESSION_CHANGE.State.HasFlag(SessionState.Logout)).Select(SESSION_CHANGE => (DateTime?)SESSION_CHANGE.CreatedTime).FirstOrDefault();
                if (LAST_SESSION_CHANGE_TIME.HasValue)
                {
                    double MINUTES_SINCE_LAST_LOGOUT = InternalDate.Now.Subtract(LAST_SESSION_CHANGE_TIME.Value).TotalMinutes;
                    // Example: grace period 5, last logout 3.5 minutes ago gives 3.5 <= 5, so the
                    // user passes straight back in regardless of the queue.
                    if (MINUTES_SINCE_LAST_LOGOUT <= LOGOUT_GRACE_PERIOD)
                    {
                        return true;
                    }
                }
            }

            // Counts entries of other users in this group, of any state; with none, nobody can be
            // ahead of the user.
            int WAITING_LINE_COUNT = cx.Set<HostGroupWaitingLineEntry>().AsNoTracking().Where(WAITING_LINE => WAITING_LINE.HostGroupId == hostGroupId).Where(ENTRY => ENTRY.UserId != userId).Count();
            if (WAITING_LINE_COUNT <= 0)
            {
                return true;
            }

            int AVAILABLE_HOSTS_COUNT = 0;
            // Assigned hosts in the group that have no active user session.
            var ALLOCATED_HOSTS_WITH_INACTIVE_SESSIONS_COUNT = cx.Hosts.Where(HOST => HOST.HostGroupId == hostGroupId).Where(HOST => HOST.State.HasFlag(HostState.Assigned)).Where(HOST => HOST.UserSessions.Any(SESSION => SESSION.State.HasFlag(SessionState.Active)) == false).Count();

            // Adds unlocked hosts without an active session to the assigned count above. Example:
            // 2 unlocked idle hosts plus 1 assigned idle host gives 3; with 2 others in line, 3 >
            // 2 lets the user pass.
            AVAILABLE_HOSTS_COUNT = cx.Hosts.Where(HOST => HOST.HostGroupId == hostGroupId).Where(HOST => HOST.State.HasFlag(HostState.Locked) == false).Where(HOST => HOST.UserSessions.Any(SESSION => SESSION.State.HasFlag(SessionState.Active)) == false).Count() + ALLOCATED_HOSTS_WITH_INACTIVE_SESSIONS_COUNT;

            if (AVAILABLE_HOSTS_COUNT > WAITING_LINE_COUNT)
            {
                return true;
            }

            // Reached only when there are not enough free hosts, so the decision falls to the
            // computed per-entry estimates.
            var WAITING_LINE_ENTRIES = WaitingLineInfoGet(hostGroupId, cx);
            if (WAITING_LINE_ENTRIES.Count() == 0)
            {
                return true;
            }

            // SingleOrDefault throws if the info list holds two entries for the user.
            var WAITING_LINE_USER_ENTRY = WAITING_LINE_ENTRIES.SingleOrDefault(LINE => LINE.UserId == userId);
            if (WAITING_LINE_USER_ENTRY == null)
            {
                // A user with no entry in a non-empty line must wait.
                return false;
            }

            // Only an entry whose estimated wait is exactly zero passes.
            return WAITING_LINE_USER_ENTRY.EstimatedWaitTime == 0;
        }

        /// <summary>
        /// Moves a waiting entry to a 1-based position, shifting the entries in between by one so
        /// positions stay contiguous.
        /// </summary>
        public void WaitingLineMoveTo(int entryId, int position)
        {
            if (position <= 0)
            {
                throw new ArgumentNullException(nameof(position));
            }

            DefaultDbContext.RetryBeforeThrow(() =>
            {
                using (var cx = GetDbNonProxyContext())
                {
                    // Caches events raised during the transaction so none are published before
                    // commit.
                    cx.IsEventsCached = true;

                    HostGroupWaitingLineEntry? WAITING_LINE_ENTRY = null;
                    using (var db = cx.Database.BeginTransaction(IsolationLevel.Serializable))
                    {

                        WAITING_LINE_ENTRY = cx.Set<HostGroupWaitingLineEntry>().Where(ENTRY => ENTRY.Id == entryId).SingleOrDefault();

                        if (WAITING_LINE_ENTRY == null)
                        {
                            throw new EntityNotFoundException(entryId, typeof(HostGroupWaitingLineEntry));
                        }
                        if (WAITING_LINE_ENTRY.State != SharedLib.WaitingLineState.Waiting)
                        {
                            throw new WaitingLineException(WaitingLineExceptionErrorCode.EntryNoLongerWaiting);
                        }

                        int PREVIOUS_POSITION = WAITING_LINE_ENTRY.Position;
                        int NEW_POSITION = position;

                        // Returning here skips SaveChanges, commit and event raising; the
                        // transaction is disposed without a commit.
                        if (NEW_POSITION == PREVIOUS_POSITION)
                        {
                            return;
                        }

                        var WAITING_LINE_ENTRIES_QUERY = cx.Set<HostGroupWaitingLineEntry>().Where(ENTRY => ENTRY.Id != WAITING_LINE_ENTRY.Id).Where(ENTRY => ENTRY.HostGroupId == WAITING_LINE_ENTRY.HostGroupId).Where(ENTRY => ENTRY.State == WaitingLineState.Waiting);
                        // Plus one for the moved entry itself; a position past the end is clamped
                        // to the last slot. Example: 4 other waiting entries and position 9 gives
                        // 5.
                        int WAITING_LINE_ENTRIES_COUNT = WAITING_LINE_ENTRIES_QUERY.Count() + 1;
                        NEW_POSITION = NEW_POSITION > WAITING_LINE_ENTRIES_COUNT ? WAITING_LINE_ENTRIES_COUNT : NEW_POSITION;

                        // True when the entry goes to a larger position number, so the entries it
                        // passes each move to a smaller number.
                        bool MOVING_UP = NEW_POSITION > PREVIOUS_POSITION;

                        // Marks the entry as manually placed; only the changed properties are
                        // flagged as modified.
                        if (WAITING_LINE_ENTRY.IsManualPosition == false)
                        {
                            WAITING_LINE_ENTRY.IsManualPosition = true;
                            cx.Entry(WAITING_LINE_ENTRY).Property(ENTITY => ENTITY.IsManualPosition).IsModified = true;
                        }
                        WAITING_LINE_ENTRY.Position = NEW_POSITION;
                        cx.Entry(WAITING_LINE_ENTRY).Property(ENTITY => ENTITY.Position).IsModified = true;

                        if (MOVING_UP)
                        {
                            // Example: moving from 2 to 4, the entries at 3 and 4 become 2 and 3.
                            WAITING_LINE_ENTRIES_QUERY = WAITING_LINE_ENTRIES_QUERY.Where(ENTRY => ENTRY.Position > PREVIOUS_POSITION && ENTRY.Position <= NEW_POSITION);
                        }
                        else
                        {
                            // Example: moving from 4 to 2, the entries at 2 and 3 become 3 and 4.
                            WAITING_LINE_ENTRIES_QUERY = WAITING_LINE_ENTRIES_QUERY.Where(ENTRY => ENTRY.Position < PREVIOUS_POSITION && ENTRY.Position >= NEW_POSITION);
                        }

                        var ENTRIES_LIST = WAITING_LINE_ENTRIES_QUERY.ToList();
                        foreach (var ENTRY in ENTRIES_LIST)
                        {
                            ENTRY.Position = MOVING_UP ? ENTRY.Position - 1 : ENTRY.Position + 1;
                            cx.Entry(ENTRY).Property(ENTITY => ENTITY.Position).IsModified = true;
                        }

                        cx.SaveChanges();
                        db.Commit();
                    }

                    // Turning caching off before RaiseEventCache lets the cached events be
                    // published after the commit.
                    cx.IsEventsCached = false;
                    cx.RaiseEventCache();
                    // WAITING_LINE_ENTRY is set here, since a missing entry throws inside the
                    // transaction.
                    RaiseWaitingLineEvent(WAITING_LINE_ENTRY.HostGroupId, cx);
                }
            }, MOBILE_PHONE_LENGTH, 100, 1000);
        }

        /// <summary>
        /// Passes a null group to the shared routine; the hostGroupId overload targets one group.
        /// </summary>
        public IEnumerable<HostGroupWaitingLineEntry> WaitingLineAddUser(int userId)
        {
            return WaitingLineAddUserInternal(userId, null);
        }

        public IEnumerable<HostGroupWaitingLineEntry> WaitingLineAddUser(int userId, int hostGroupId)
        {
            return WaitingLineAddUserInternal(userId, hostGroupId);
        }

        /// <summary>
        /// Returns the Ids of removed entries, materialized into a list.
        /// </summary>
        public IEnumerable<int> WaitingLineRemoveUser(int userId)
        {
            return WaitingLineRemoveUserInternal(userId, null).Select(ENTRY => ENTRY.Id).ToList();
        }

        public IEnumerable<int> WaitingLineRemoveUser(int userId, int hostGroupId)
        {
            return WaitingLineRemoveUserInternal(userId, hostGroupId).Select(ENTRY => ENTRY.Id).ToList();
        }

        /// <summary>
        /// Opens and disposes its own context around the context-taking overload.
        /// </summary>
        public IEnumerable<WaitingEntryInfo> WaitingLineInfoGet(int hostGroupId)
        {
            using (var cx = GetDbNonProxyContext())
            {
                return WaitingLineInfoGet(hostGroupId, cx);
            }
        }

        public IEnumerable<WaitingEntryInfo> WaitingLineInfoGet()
        {
            using (var cx = GetDbNonProxyContext())
            {
                return WaitingLineInfoGet(cx);
            }
        }

        /// <summary>
        /// Validates the user, and the group when given, then adds inside a serializable
        /// transaction through the context-taking overload.
        /// </summary>
        private IEnumerable<HostGroupWaitingLineEntry> WaitingLineAddUserInternal(int userId, int? hostGroupId)
        {
            return DefaultDbContext.RetryBeforeThrow(() =>
            {
                using (var cx = GetDbNonProxyContext())
                {
                    // The user, and the group when one is given, are looked up with DemandFind
                    // before the transaction starts.
                    cx.DemandFind<UserMember>(userId);

                    if (hostGroupId.HasValue)
                    {
                        cx.DemandFind<HostGroup>(hostGroupId.Value);
                    }

                    cx.IsEventsCached = true;

                    IEnumerable<HostGroupWaitingLineEntry> WAITING_LINE_ENTRIES;
                    using (var db = cx.Database.BeginTransaction(IsolationLevel.Serializable))
                    {
                        WAITING_LINE_ENTRIES = WaitingLineAddUser(userId, hostGroupId, cx, true);
                        db.Commit();
                    }

                    // Cached context events are raised only after the commit.
                    cx.RaiseEventCache();

                    // A waiting-line event with a null group is raised only when at least one
                    // entry was returned.
                    if (WAITING_LINE_ENTRIES.Any())
                    {
                        RaiseWaitingLineEvent(null, cx);
                    }

                    return WAITING_LINE_ENTRIES;
                }
            }, MOBILE_PHONE_LENGTH, 100, 1000);
        }

    }
}
