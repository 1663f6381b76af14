/*
 * Finds or creates a guest user account in a user group that allows automatic guest creation, and
 * repairs session states inside one serializable transaction. GetGuest resolves the group either
 * from the caller or through GetDefaultGuestGroup, which tries the host group's configured default
 * and then falls back to any auto-guest group the host group is not barred from. A free guest
 * (neither joined nor reserved) is reused when one exists, otherwise GetNewGuestUserInGroup builds
 * a new one. Database events raised while the guest is saved are cached and then cleared, so they
 * are dropped rather than published.
 */
using CommandLine;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using JetBrains.Annotations;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Serilog;
using Serilog.Events;
using ServerService;
using SharedLib;
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;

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
        IGizmoDbContextProviderConcrete,
        IEventSource,
        IClientEventMessageProcessorService,
        IDatabaseLogService,
        IDatabaseTransactionsService
    {
        /// <summary>
        /// Returns the guest's Id, or null when no group resolves or the group lacks
        /// AutoCreateGuest; usedGuest and createdNew tell the caller which record was touched and
        /// whether it was inserted.
        /// </summary>
        private int? GetGuest(int? hostId, int? userGroupId, bool? allowNegative, DefaultDbContext cx, out UserGuest usedGuest, out bool createdNew)
        {
            usedGuest = null;
            createdNew = false;

            // An explicit userGroupId takes precedence, so the host's default group is only looked
            // up when none is given.
            int? defaultGuestGroup = userGroupId;

            if (defaultGuestGroup == null && hostId != null)
            {
                defaultGuestGroup = GetDefaultGuestGroup(hostId, cx);
            }

            if (defaultGuestGroup == null)
            {
                return null;
            }

            // A missing group projects to the default enum value, which has no AutoCreateGuest
            // flag, so it also returns null here.
            if ((from x in cx.UserGroups where x.Id == defaultGuestGroup.Value select x.Options).SingleOrDefault().HasFlag(UserGroupOptionType.AutoCreateGuest) == false)
            {
                return null;
            }

            int? userGuestId =
                (from x in cx.UsersGuest
                 where !x.IsJoined
                 where !x.IsReserved
                 select (int?)x.Id).FirstOrDefault();

            // Events are cached for the saves below and cleared after them; the previous flag is
            // kept so the context's setting is restored afterwards.
            bool prevIsModified = cx.IsEventsCached;
            cx.IsEventsCached = true;

            if (userGuestId == null)
            {
                usedGuest = GetNewGuestUserInGroup(defaultGuestGroup.Value, cx);
                cx.UsersGuest.Add(usedGuest);

                // This first save is needed to obtain the database-generated Id before the second
                // save.
                cx.SaveChanges();
                userGuestId = usedGuest.Id;
                createdNew = true;
            }
            else
            {
                // Reuses the free guest without loading it: a stub with only Id and group is
                // attached, and only the flagged properties are written, which moves the guest
                // into the resolved group.
                usedGuest = new UserGuest() { Id = userGuestId.Value, UserGroupId = defaultGuestGroup.Value };
                cx.UsersGuest.Attach(usedGuest);

                cx.Entry(usedGuest).Property(x => x.UserGroupId).IsModified = true;
            }

            usedGuest.IsNegativeBalanceAllowed = allowNegative;

            // Marked explicitly because on the attached stub a null value would otherwise not be
            // written.
            cx.Entry(usedGuest).Property(x => x.IsNegativeBalanceAllowed).IsModified = true;

            cx.SaveChanges();
            // Discards the events cached by the saves above instead of letting them be raised.
            cx.ClearEventCache();

            cx.IsEventsCached = prevIsModified;

            return userGuestId.Value;
        }
        /// <summary>
        /// Builds an unsaved guest; the caller adds it to the context and saves it.
        /// </summary>
        private UserGuest GetNewGuestUserInGroup(int userGroupId, DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);

            var u = new UserGuest
            {
            };
            // A Guid is 16 bytes, which Base64 turns into 24 characters ending in "==", so keeping
            // 22 drops the padding; '/' and '+' are swapped for '_' and '-'.
            string newUsername = System.Convert.ToBase64String(u.Guid.ToByteArray());
            newUsername = newUsername.Replace("/", "_");
            newUsername = newUsername.Replace("+", "-");
            newUsername = newUsername.Substring(0, 22);
            u.Username = newUsername;
            u.UserGroupId = userGroupId;
            return u;
        }

        /// <summary>
        /// Opens and disposes its own non-proxy context around the shared lookup.
        /// </summary>
        private int? GetDefaultGuestGroup(int hostId)
        {
            using (var cx = GetDbNonProxyContext())
            {
                return GetDefaultGuestGroup(hostId, cx);
            }
        }

        private int? GetDefaultGuestGroup(int? hostId, DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);
            int? defaultGroupId = null;
            int? hostGroupId = null;

            if (hostId != null)
            {
                // Two separate queries read the host's group id and that group's configured
                // default guest group; an unknown host leaves both null.
                var hostsQuery = cx.Hosts.Where(x => x.Id == hostId.Value).AsQueryable();
                hostGroupId =
                    hostsQuery.Select(host => host.HostGroupId)
                    .SingleOrDefault();

                defaultGroupId =
                    hostsQuery.Select(x => x.HostGroup.DefaultGuestGroupId)
                    .SingleOrDefault();
            }

            // Fallback when the host group has no default: the first auto-guest group the query
            // returns, in no specified order.
            if (defaultGroupId == null)
            {
                if (hostGroupId == null)
                {
                    defaultGroupId =
                        (from x in cx.UserGroups
                         where x.Options.HasFlag(UserGroupOptionType.AutoCreateGuest)
                         select (int?)x.Id).FirstOrDefault();
                }
                else
                {
                    // With a host group known, user groups that have an IsDisallowed entry for
                    // that host group are skipped.
                    defaultGroupId =
                        (from userGroup in cx.UserGroups
                         where userGroup.Options.HasFlag(UserGroupOptionType.AutoCreateGuest)
                         where
                         (
                              userGroup.DissalowedHostGroups.Where(da => da.HostGroupId == hostGroupId.Value && da.IsDisallowed).Any() == false
                         )
                         select (int?)userGroup.Id).FirstOrDefault();
                }
            }

            return defaultGroupId;
        }

        private void ResetAllProcessingSessions()
        {
            // The whole reset runs in one serializable transaction, so nothing is committed unless
            // every step completes.
            using (DefaultDbContext cx = GetDbNonProxyContext())
            using (var transaction = cx.Database.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                // Ids and states are read into a list first, then each None session is passed back
                // to UserSessionSetState with its current state.
                var sessionsIdQry = cx.Sessions.Where(x => x.State == SessionState.None).Select(session => new { session.Id, session.State }).ToList();
                sessionsIdQry.ForEach(session => UserSessionSetState(session.Id, session.State, cx));

                // Users with more than one active session are found, and every one of their active
                // sessions, not only the extras, is ended; for example, two active sessions for
                // one user both become Ended.
                var duplicatedSessions = cx.Sessions.Where(x => x.State.HasFlag(SessionState.Active))
                    .GroupBy(x => x.UserId)
                    .Select(group => new { Count = group.Count(), Ids = group.Select(x => x.Id) })
                    .Where(group => group.Count > 1)
                    .ToList()
                    .SelectMany(group => group.Ids);

                foreach (var duplicatedSessionId in duplicatedSessions)
                {
                    UserSessionSetState(duplicatedSessionId, SessionState.Ended, cx);
                }

                var hosts = cx.Hosts.AsNoTracking().ToList();
                foreach (var host in hosts)
                {
                    HostEndpoint endpoint = host as HostEndpoint;
                    // A host that is not a HostEndpoint, or one without a MaximumUsers value,
                    // counts as allowing one user.
                    int hostMaxSessions = endpoint?.MaximumUsers ?? 1;

                    cx.Sessions.AsNoTracking()
                        .Where(x => x.HostId == host.Id)
                        .Where(x => x.State.HasFlag(SessionState.Active))
                        .GroupBy(x => x.UserId)
                        .ToList()
                        .ForEach(session =>
                        {
                        });
                }

                // Commits only after all session updates above have been applied through the same
                // context.
                transaction.Commit();
            }
        }
    }
}
