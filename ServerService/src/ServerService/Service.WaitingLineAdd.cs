/*
 * Adds a user to host-group waiting lines and removes them again, working directly on the database
 * context. The add path first gives every host group a waiting line, then picks the groups the
 * user may join, computes a queue position in each, shifts later entries down, and inserts the new
 * entries. The caller may save the changes or leave them pending for its own transaction. The
 * remove path wraps the removal in a retried, serializable transaction and raises the cached
 * events only after commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using SharedLib;
using Microsoft.EntityFrameworkCore;

namespace ServerService
{
	public partial class Service : ServerService.IProductsRepository, ServerService.IApplicationExecutablesRepository, Microsoft.Extensions.Hosting.IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IDBRepository, ISettingsService, IGizmoDbContextProviderConcrete, IReportsService, IBackupService, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
	{
		/// <summary>
		/// Returns the entries it created, which may be empty when no host group qualifies; with
		/// saveChanges false they stay tracked but unsaved in cx.
		/// </summary>
		private IEnumerable<HostGroupWaitingLineEntry> WaitingLineAddUser(int userId, int? hostGroupId, DefaultDbContext cx, bool saveChanges)
        {
            ThrowIfContextIsNull(cx);

            var USER = cx.DemandFind<UserMember>(userId);
            var USER_GROUP_ID = USER.UserGroupId;
            var WAITING_LINE_SET = cx.Set<HostGroupWaitingLine>();
            var HOST_GROUP_SET = cx.Set<HostGroup>();
            var WAITING_LINE_ENTRY_SET = cx.Set<HostGroupWaitingLineEntry>();
            var USER_GROUP_SET = cx.Set<UserGroup>();

            // Query of this user's sessions whose state includes the Active flag; later steps use
            // it to find host groups where the user already sits at a host.
            var ACTIVE_USER_SESSIONS_SET = cx.Set<UserSession>().Where(SESSION => SESSION.State.HasFlag((Enum)SessionState.Active)).Where(SESSION => SESSION.UserId == userId);

            // Each host group gets a waiting line with the same Id if it has none, created with
            // timeouts disabled and priorities enabled. It is saved at once per group, even when
            // saveChanges is false.
            foreach (var HOST_GROUP_ID in HOST_GROUP_SET.Select(HOST_GROUP => HOST_GROUP.Id).ToList())
            {
                if (!WAITING_LINE_SET.Any(WAITING_LINE => WAITING_LINE.Id == HOST_GROUP_ID))
                {
                    var WAITING_LINE = new HostGroupWaitingLine()
                    {
                        Id = HOST_GROUP_ID,
                        TimeOutOptions = WaitingLineTimeoutOption.Disabled,
                        EnablePriorities = true,
                    };
                    WAITING_LINE_SET.Add(WAITING_LINE);
                    _ = cx.SaveChanges();
                }

            }


            IQueryable<HostGroupWaitingLineEntry> ACTIVE_USER_WAITING_LINE_ENTRY_QUERY = WAITING_LINE_ENTRY_SET
                .Where(ENTRY => ENTRY.State == WaitingLineState.Waiting)
                .Where(ENTRY => ENTRY.UserId == userId)
                .AsQueryable();

            // Host groups that do not mark the user's group as disallowed.
            IQueryable<HostGroup> WAITING_LINE_QUERY = HOST_GROUP_SET
                .Where(HOST_GROUP => !HOST_GROUP.DisallowedUserGroups.Any(USER_GROUP => ((USER_GROUP.IsDisallowed == true) && (USER_GROUP.UserGroupId == USER_GROUP_ID))))
                .AsQueryable();


            // With a specific group requested, the failure cases are checked in order: disallowed
            // user group, then an active session on a host in that group, then an existing waiting
            // entry there.
            if (hostGroupId.HasValue)
            {
                var _ = cx.DemandFind<HostGroup>(hostGroupId.Value);

                var CLIENTS_IN_WAITING_LINE_QUERY = ACTIVE_USER_SESSIONS_SET
                    .Where(SESSION => SESSION.Host.HostGroupId == hostGroupId);

                WAITING_LINE_QUERY = WAITING_LINE_QUERY
                    .Where(WAITING_LINE => WAITING_LINE.Id == hostGroupId.Value);

                if (!WAITING_LINE_QUERY.Any())
                {
                    throw new WaitingLineException(WaitingLineExceptionErrorCode.DisallowedUserGroup);
                }
                else
                {
                    if (CLIENTS_IN_WAITING_LINE_QUERY.Any())
                    {
                        throw new WaitingLineException(WaitingLineExceptionErrorCode.FreeHost);
                    }

                    if (ACTIVE_USER_WAITING_LINE_ENTRY_QUERY.Where(ENTRY => ENTRY.HostGroupId == hostGroupId.Value).Any())
                    {
                        throw new WaitingLineException(WaitingLineExceptionErrorCode.WaitingLineMultiEntrySameHostGroup);
                    }
                }
            }

            // A group qualifies only if the user is not already waiting in it and has no active
            // session on one of its hosts. Without hostGroupId this selects every allowed group,
            // so the user joins several lines at once.
            IQueryable<HostGroup> AVAILABLE_WAITING_LINES_QUERY = WAITING_LINE_QUERY
                .Where(HOST_GROUP => !ACTIVE_USER_WAITING_LINE_ENTRY_QUERY
                    .Where(ENTRY => ENTRY.HostGroupId == HOST_GROUP.Id)
                    .Any()
               )
                .Where(HOST_GROUP => !ACTIVE_USER_SESSIONS_SET.Where(SESSION => SESSION.Host.HostGroupId == HOST_GROUP.Id).Any());

            var ADDED_QUEUES = AVAILABLE_WAITING_LINES_QUERY.Select(HOST_GROUP => HOST_GROUP.Id).ToList();

            var GROUP_PRIORITIES = USER_GROUP_SET
                .ToDictionary<UserGroup, int, int>(USER_GROUP => USER_GROUP.Id,
                USER_GROUP => USER_GROUP.WaitingLinePriority);

            List<HostGroupWaitingLineEntry> ADDED_QUEUES_ENTRIES = new();

            foreach (var WAITING_LINE_ID in ADDED_QUEUES)
            {
                // Looks up the priority of the user's own group, for comparison with the groups of
                // users already queued.
                var CURRENT_PRIORITY = GROUP_PRIORITIES[USER_GROUP_ID];

                var ENABLE_PRIORITIES = WAITING_LINE_SET
                    .Where(WAITING_LINE => WAITING_LINE.Id == WAITING_LINE_ID)
                    .Select(WAITING_LINE => WAITING_LINE.EnablePriorities)
                    .Single();

                var ENTRIES_FOR_QUEUE = WAITING_LINE_ENTRY_SET
                    .Where(ENTRY => ENTRY.HostGroupId == WAITING_LINE_ID)
                    .Where(ENTRY => ENTRY.State == WaitingLineState.Waiting);

                var ENTRIES_TO_CHECK_POSITION = ENTRIES_FOR_QUEUE;

                int POSITION = 1;

                // With priorities on, the new entry goes right after the last non-manual waiting
                // entry whose user group priority is less than or equal to the user's. Example:
                // entries at positions 1 (priority 1), 2 (priority 2) and 3 (priority 5), and a
                // user of priority 2, give a maximum of 2 and a POSITION of 3. With no such entry,
                // POSITION is 1.
                if (ENABLE_PRIORITIES)
                {
                    ENTRIES_TO_CHECK_POSITION = ENTRIES_TO_CHECK_POSITION
                        .Where(ENTRY => !ENTRY.IsManualPosition)
                        .Where(ENTRY => (ENTRY.User.UserGroup.WaitingLinePriority <= CURRENT_PRIORITY));

                    var MAX_POSTION = ENTRIES_TO_CHECK_POSITION
                        .OrderByDescending(entry => entry.Position)
                        .Select(entry => entry.Position as int?)
                        .FirstOrDefault();


                    POSITION = (MAX_POSTION is null) ? 1 : (MAX_POSTION.Value + 1);
                }
                else
                {
                    // Without priorities, the entry goes to the end: three waiting entries give
                    // position 4.
                    POSITION = ENTRIES_FOR_QUEUE.Count() + 1;
                }

                // Each waiting entry at or after the new position moves down by one. In the
                // example above, the entry at 3 becomes 4. Position is explicitly marked modified
                // so the change is written even if tracking does not detect it.
                foreach (var ENTRY_TO_MOVE in ENTRIES_FOR_QUEUE.Where(ENTRY => ENTRY.Position >= POSITION).ToList())
                {
                    ENTRY_TO_MOVE.Position++;
                    cx.Entry(ENTRY_TO_MOVE).Property(ENTITY => ENTITY.Position).IsModified = true;
                }

                var WAITING_LINE_ENTRY = new HostGroupWaitingLineEntry()
                {
                    UserId = userId,
                    HostGroupId = WAITING_LINE_ID,
                    Position = POSITION,
                };

                WAITING_LINE_ENTRY_SET.Add(WAITING_LINE_ENTRY);

                ADDED_QUEUES_ENTRIES.Add(WAITING_LINE_ENTRY);
            }

            if (saveChanges == true)
            {
                _ = cx.SaveChanges();
            }

            return ADDED_QUEUES_ENTRIES;
        }

        private IEnumerable<HostGroupWaitingLineEntry> WaitingLineRemoveUserInternal(int userId, int? hostGroupId)
        {

            return DefaultDbContext.RetryBeforeThrow(
                function: () =>
                {
                    // A new context is created on every attempt, so a retry does not reuse the
                    // tracked state of a failed one.
                    using var cx = GetDbNonProxyContext();

                    cx.DemandFind<UserMember>(userId);

                    // The user, and the host group when one is given, are checked before the
                    // transaction opens.
                    if (hostGroupId is not null)
                    {
                        cx.DemandFind<HostGroup>(hostGroupId.Value);
                    }


                    IEnumerable<HostGroupWaitingLineEntry> REMOVED_USER_ENTRIES;

                    // Serializable isolation keeps concurrent queue changes from interleaving with
                    // the removal and its position updates.
                    using (var TRANSACTION = cx.Database.BeginTransaction(System.Data.IsolationLevel.Serializable))
                    {
                        // Events raised during the removal are held back and released by
                        // RaiseEventCache only after Commit, so a rolled-back attempt publishes
                        // nothing.
                        cx.IsEventsCached = true;
                        REMOVED_USER_ENTRIES = WaitingLineRemoveUser(userId: userId, hostGroupId: hostGroupId, cancel: true, cx: cx, saveChanges: true);

                        TRANSACTION.Commit();

                        cx.RaiseEventCache();
                    }



                    if (REMOVED_USER_ENTRIES.Any())
                    {
                        // Sends a waiting line event with no specific host group only when at
                        // least one entry was removed.
                        RaiseWaitingLineEvent(hostGroupId: null, cx);
                    }


                    return REMOVED_USER_ENTRIES;
                },
                
                tryCounts: 100,
                tryDelaySeconds: 1000,
                exceptionThrowDelaySeconds: 0
                );


		}
	}
}
