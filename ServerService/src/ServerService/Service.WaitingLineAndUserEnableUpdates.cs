/*
 * Runs periodic maintenance on the Service partial class: advancing waiting-line timers,
 * re-enabling users whose enable date has passed, and checking whether a host has an active
 * session. Each of the two update methods opens its own context, sets IsEventsCached, and turns
 * automatic change detection off. It then changes rows inside a repeatable-read transaction, calls
 * DetectChanges, saves and commits. Only after that does it clear the cache flag, call
 * RaiseEventCache and raise its own change events. The session check is a single read query.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using SharedLib;
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, Microsoft.Extensions.Hosting.IHostedService,
        IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, Gizmo.DAL.IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService
        , Gizmo.DAL.IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Adds the elapsed seconds to TimeInLine of every waiting entry, and to ReadyTime only
        /// when the entry's estimated wait is zero. Entries whose ReadyTime reaches nextInLineTime
        /// are flagged as timed out. With nextInLineTime 60, an entry at ReadyTime 55 and 10
        /// elapsed seconds goes to 65 and is flagged.
        /// </summary>
        private async Task WaitingLineTimesUpdateAsync(double elapsedSpanSeconds, double nextInLineTime, double removeTime, CancellationToken ct)
        {
            using (DefaultDbContext context = GetDbNonProxyContext())
            {
                context.IsEventsCached = true;

                // Keyed by waiting line Id but looked up below with each entry group's
                // HostGroupId.
                var lineOptions = await context.Set<HostGroupWaitingLine>()
                    .Select(WAITING_LINE => new { WAITING_LINE.Id, WAITING_LINE.TimeOutOptions })
                    .ToDictionaryAsync(WAITING_LINE => WAITING_LINE.Id, WAITING_LINE => WAITING_LINE.TimeOutOptions, ct);

                int lineCount = lineOptions.Count;
                if (lineCount <= 0)
                    return;

                var hg = context.Set<HostGroupWaitingLineEntry>()
                    .Where(ENTRY => ENTRY.State == WaitingLineState.Waiting);

                var groups = hg
                    .GroupBy(ENTRY => ENTRY.HostGroupId);

                // With no waiting entries the method returns before any transaction is opened.
                if (!await groups.AnyAsync(ct))
                    return;

                // Estimated wait times for all lines (null filter). Entries missing from this map
                // still get TimeInLine added but skip the ready and removal checks.
                var entryInfos = WaitingLineInfoGet(null, context)
                    .ToDictionary(ENTRY => ENTRY.Id, ENTRY => ENTRY);
                var changedGroups = new HashSet<int>();

                using (IDbContextTransaction transaction = context.Database.BeginTransaction(IsolationLevel.RepeatableRead))
                {
                    // With detection off, each change is marked by hand through IsModified, and
                    // DetectChanges runs before the save so changes made by WaitingLineRemoveUser
                    // are also picked up.
                    context.ChangeTracker.AutoDetectChangesEnabled = false;

                    var groupList = await groups.ToListAsync(ct);

                    foreach (var subs in groupList)
                    {
                        if (!lineOptions.TryGetValue(subs.Key, out var options))
                        {
                            // A host group with no line record falls back to the enum's default
                            // value of zero.
                            options = default(WaitingLineTimeoutOption);
                        }

                        foreach (var entry in subs)
                        {
                            entry.TimeInLine += elapsedSpanSeconds;
                            context.Entry(entry).Property(entity => entity.TimeInLine).IsModified = true;

                            if (entryInfos.TryGetValue(entry.Id, out var info))
                            {
                                if (info.EstimatedWaitTime == 0)
                                {
                                    entry.ReadyTime += elapsedSpanSeconds;
                                    context.Entry(entry).Property(entity => entity.ReadyTime).IsModified = true;
                                }

                                // The IsReadyTimedOut check makes the flag, and the group change
                                // it records, happen only once per entry.
                                if (entry.ReadyTime >= nextInLineTime && !entry.IsReadyTimedOut)
                                {
                                    entry.IsReadyTimedOut = true;
                                    context.Entry(entry).Property(ENTITY => ENTITY.IsReadyTimedOut).IsModified = true;
                                    changedGroups.Add(entry.HostGroupId);
                                }

                                // Removal needs the Remove option, the timeout flag and ReadyTime
                                // at or past removeTime. An entry flagged earlier in this same
                                // pass can therefore be removed at once.
                                if (options.HasFlag(WaitingLineTimeoutOption.Remove) && entry.IsReadyTimedOut && entry.ReadyTime >= removeTime)
                                {
                                    WaitingLineRemoveUser(entry.UserId, entry.HostGroupId, true, context, false);
                                    changedGroups.Add(entry.HostGroupId);
                                }
                            }
                        }
                    }

                    context.ChangeTracker.DetectChanges();
                    await context.SaveChangesAsync(ct);

                    transaction.Commit();
                }

                // Cached events are raised only after the commit.
                context.IsEventsCached = false;
                context.RaiseEventCache();

                // When the number of changed groups equals the number of lines, one event with a
                // null group is raised instead of one per group. With 3 lines and 3 changed
                // groups, a single event goes out.
                if (changedGroups.Count == lineCount)
                {
                    RaiseWaitingLineEvent(null, context);
                }
                else
                {
                    foreach (var hostGroupId in changedGroups)
                        RaiseWaitingLineEvent(hostGroupId, context);
                }
            }
        }

        /// <summary>
        /// Re-enables every non-deleted, disabled user whose EnableDate is at or before
        /// currentDateTime, clearing both IsDisabled and EnableDate.
        /// </summary>
        private async Task UsersEnableExpiredAsync(DateTime currentDateTime, CancellationToken ct)
        {
            using (DefaultDbContext context = GetDbNonProxyContext())
            {
                context.ChangeTracker.AutoDetectChangesEnabled = false;

                context.IsEventsCached = true;

                List<int> items;
                using (IDbContextTransaction transaction = context.Database.BeginTransaction(IsolationLevel.RepeatableRead))
                {
                    items = await context.UsersMember.Where(USER => !USER.IsDeleted).Where(USER => USER.IsDisabled).Where(USER => USER.EnableDate != null && USER.EnableDate <= currentDateTime).Select(USER => USER.Id).ToListAsync(ct);
                    foreach (var USER_ID in items)
                    {
                        // A stub holding only the Id and new values is attached. Marking just
                        // these two properties modified limits the update to those columns.
                        UserMember user = new UserMember() { Id = USER_ID, IsDisabled = false, EnableDate = null };
                        context.UsersMember.Attach(user);

                        context.Entry(user).Property(user => user.IsDisabled).IsModified = true;
                        context.Entry(user).Property(user => user.EnableDate).IsModified = true;
                    }

                    context.ChangeTracker.DetectChanges();
                    await context.SaveChangesAsync(ct);

                    transaction.Commit();
                }

                context.IsEventsCached = false;
                context.RaiseEventCache();

                // One event per re-enabled user id, raised after the commit. An empty list raises
                // none.
                foreach (var item in items)
                    RaiseUserProfileChangeEvent(new UserEnabledChangedEventArgs(item, false));
            }
        }

        /// <summary>
        /// Returns true if any session on the host has the Active flag among its state flags.
        /// </summary>
        private bool HostHasActiveSession(int hostId)
        {
            using (DefaultDbContext context = GetDbNonProxyContext())
            {
                return context.Sessions.Where(us => us.HostId == hostId && us.State.HasFlag(SessionState.Active)).Any();
            }
        }
    }
}
