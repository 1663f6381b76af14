/*
 * Builds waiting-line entries for host groups and makes guest reservations on hosts or host slots.
 * WaitingLineInfoGet reads host groups that have a waiting line, fills the grouped user balance
 * cache for any group missing from it, then pairs each waiting entry with its group's host wait
 * times and timeout options. GuestReserve first validates the host, slot and guest group outside
 * any transaction. Inside a retried database block it finds or obtains a guest user, tops the
 * balance up to the group's level, and either reserves a free slot or joins an occupied one.
 * Afterwards it raises create or update notifications and wraps the outcome, turning any exception
 * into ERROR.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data;
using MySqlConnector;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using SharedLib;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services.Repositories;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Gizmo.Web.Api.Models;
using Microsoft.EntityFrameworkCore;
using Gizmo.Server.Models;
using Gizmo.Server.Services;
using CommandLine;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, Microsoft.Extensions.Hosting.IHostedService, IGizmoService, IHostService
    , IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, Gizmo.DAL.IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService
    , Gizmo.DAL.IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService
    , IDatabaseLogService, IDatabaseTransactionsService
    {
        private IEnumerable<WaitingEntryInfo> WaitingLineInfoGet(int? hostGroupId, DefaultDbContext cx)
        {
            this.ThrowIfContextIsNull(cx);

            // The query is read-only (no change tracking) and starts from every host group with a
            // waiting line configured.
            IQueryable<HostGroup> waitingLines = cx.HostGroups.AsNoTracking()
                .Where(HOST_GROUP => HOST_GROUP.WaitingLine != null)
                .AsQueryable();

            if (hostGroupId.HasValue)
            {
                // The requested group is looked up through DemandFind before the query is narrowed
                // to it; the returned entity itself is not used.
                cx.DemandFind<HostGroup>(hostGroupId.Value);
                waitingLines = waitingLines.Where(HOST_GROUP => HOST_GROUP.Id == hostGroupId);
            }

            // first ensure all hosts balance cache is loaded
            foreach (var hostGroup in waitingLines.Select(hostGroup => hostGroup.Id).ToList())
            {
                // GROUPPED_USER_BALANCE_CACHE is keyed by host group id; groups absent from it get
                // UserBalanceGet with no user id, which runs before the projection below.
                if (!this.GROUPPED_USER_BALANCE_CACHE.ContainsKey(hostGroup))
                    this.UserBalanceGet(null, hostGroup, cx);
            }

            // The first Select is translated to SQL and materialized by ToList; the second runs in
            // memory to build HostWaitTime objects; SelectMany then yields one WaitingEntryInfo
            // per waiting entry. Hosts marked IsDeleted or with the DELETED state flag are left
            // out and ordered by Number, and entries stay ordered by Position. A group with no
            // waiting entries contributes nothing, so the result can be empty.
            return
                waitingLines.Select(HOST_GROUP => new
                {
                    HOST_GROUP.Id,
                    TIMEOUT_OPTIONS = HOST_GROUP.WaitingLine.TimeOutOptions,
                    Hosts = HOST_GROUP.Hosts
                    .Where(HOST => !HOST.IsDeleted && !HOST.State.HasFlag(HostState.DELETED))
                    .OrderBy(HOST => HOST.Number)
                    .Select(HOST => new
                    {
                        HostId = HOST.Id,
                        ActiveSessions = HOST.UserSessions
                        .Where(USER_SESSION => USER_SESSION.State.HasFlag(SessionState.ACTIVE))
                        .Select(USER_SESSION => USER_SESSION.UserId)
                    }),
                    ActiveLineEntries = HOST_GROUP.WaitingLineEntries
                    .Where(ENTRY => ENTRY.State == WaitingLineState.Waiting)
                    .OrderBy(ENTRY => ENTRY.Position)
                    .ToList()
                }).ToList().Select(hostGroup => new
                {
                    HostGroupId = hostGroup.Id,
                    hostGroup.TIMEOUT_OPTIONS,
                    Hosts = hostGroup.Hosts
                    .Select(HOST => new HostWaitTime(HOST.HostId, HOST.ActiveSessions))
                    .ToList(),
                    ActiveEntries = hostGroup.ActiveLineEntries,
                })
                .ToList().SelectMany(hostGroup => hostGroup.ActiveEntries.Select(ENTRY => new WaitingEntryInfo(ENTRY, hostGroup.Hosts, hostGroup.TIMEOUT_OPTIONS)))
                .ToList();
        }

        /// <summary>
        /// Makes guest reservation
        /// </summary>
        /// <param name="hostId">The host id</param>
        /// <param name="slot">The slot</param>
        public GuestReserveResult GuestReserve(int? hostId, int? slot, int? userGroupId)
        {
            // Every exception below, including those thrown inside the retried block, is logged
            // and reported as ERROR instead of propagating.
            try
            {
                // A slot means nothing without a host, so a slot alone is INVALID_DATA; a host
                // alone or neither is allowed.
                if (!hostId.HasValue && slot.HasValue)
                {
                    return new GuestReserveResult(UserReserveResult.INVALID_DATA);
                }

                // With no group given, the host supplies its default guest group; with neither
                // host nor group, the next check returns WRONG_GUEST_GROUP.
                if (!userGroupId.HasValue && hostId.HasValue)
                {
                    userGroupId = this.GetDefaultGuestGroup(hostId.Value);
                }

                if (!userGroupId.HasValue)
                    return new GuestReserveResult(UserReserveResult.WRONG_GUEST_GROUP);

                UserGroup group = this.UserGroupGet(userGroupId.Value);
                if (group == null)
                    return new GuestReserveResult(UserReserveResult.WRONG_GUEST_GROUP);

                // Stays 0 when no host is given and is still passed to GuestUserAssurance.
                int hostMaximumSessions = 0;

                // A group that exists but lacks the GUEST option flag is rejected like a missing
                // group.
                if (!group.Options.HasFlag(UserGroupOptionType.GUEST))
                    return new GuestReserveResult(UserReserveResult.WRONG_GUEST_GROUP);

                // validate the host if host id is set!
                if (hostId.HasValue)
                {
                    Host host = this.HostGet(hostId.Value);
                    if (host == null)
                    {
                        return new GuestReserveResult(UserReserveResult.INVALID_HOST);
                    }

                    if (host.State.HasFlag(HostState.DELETED))
                    {
                        return new GuestReserveResult(UserReserveResult.INVALID_HOST);
                    }

                    // Only endpoints and computers are accepted; any other host subtype is
                    // INVALID_HOST.
                    HostEndpoint endpoint = host as HostEndpoint;
                    HostComputer computer = host as HostComputer;

                    if (endpoint == null && computer == null)
                        return new GuestReserveResult(UserReserveResult.INVALID_HOST);

                    // Computers count as single-user hosts; endpoints use MaximumUsers. An
                    // endpoint with MaximumUsers 0 therefore gets CANNOT_ADD.
                    hostMaximumSessions = endpoint?.MaximumUsers ?? 1;

                    if (hostMaximumSessions <= 0)
                        return new GuestReserveResult(UserReserveResult.CANNOT_ADD);

                    if (slot.HasValue)
                    {
                        // The slot must lie between 0 and hostMaximumSessions - 1. For
                        // example, with 4 users, slots 0 to 3 pass this check and 4 is rejected.
                        if (slot.Value >= hostMaximumSessions)
                        {
                            return new GuestReserveResult(UserReserveResult.INVALID_DATA);
                        }

                        // Negative slots such as -1 are rejected too, so valid slots lie in 0 to
                        // hostMaximumSessions - 1.
                        if (slot.Value < 0)
                        {
                            return new GuestReserveResult(UserReserveResult.INVALID_DATA);
                        }
                    }

                    int? hostGroupId = host.HostGroupId;
                    // Hosts outside any host group skip this check; otherwise a guest group
                    // disallowed on the host's group is refused.
                    if (hostGroupId.HasValue && this.UserGroupHostIsDisallowedGet(userGroupId.Value, hostGroupId.Value))
                    {
                        return new GuestReserveResult(UserReserveResult.WRONG_GUEST_GROUP);
                    }
                }

                // These locals are written inside the retried lambda so they can be read after it;
                // a repeated attempt overwrites them.
                int? guestUserId = null;
                User guestUser = null;
                bool createdNewGuest = false;
                UserReserveResult result = UserReserveResult.OK;
                // Each attempt opens its own context, so nothing from a failed attempt carries
                // over.
                DefaultDbContext.RetryBeforeThrow(() =>
                {
                    using (var context = this.GetDbContext())
                    {
                        if (hostId.HasValue)
                        {
                            if (slot.HasValue)
                            {
                                // An existing slot reuses the guest already on it; an empty slot
                                // leaves guestUserId null for GuestUserAssurance.
                                HostSlot kiosk = this.HostSlotGet(hostId.Value, slot.Value);

                                if (kiosk != null)
                                {
                                    guestUserId = kiosk.GuestId;
                                }
                            }
                            else
                            {
                                // Without a slot, the guest is the user of the most recently
                                // started active individual session on this host whose user group
                                // has the GUEST option, or null if none exists.
                                guestUserId = context.UserSessions
                                    .AsNoTracking()
                                    .Where(SESSION => SESSION.HostId == hostId.Value
                                        && (SESSION.User.UserGroup.Options & UserGroupOptionType.GUEST) != 0
                                        && SESSION.SessionType.HasFlag(SessionType.INDIVIDUAL)
                                        && SESSION.State == SessionState.ACTIVE)
                                    .OrderByDescending(SESSION => SESSION.DateStarted)
                                    .Select(SESSION => (int?)SESSION.UserId)
                                    .FirstOrDefault();
                            }
                        }

                        // we create a new guest user if an existing guest has not been found!
                        createdNewGuest = this.GuestUserAssurance(ref guestUserId, group, hostId,
                            slot, hostMaximumSessions, context);

                        // First throws if no user matches; that exception leaves the lambda to
                        // RetryBeforeThrow and, if it escapes, reaches the catch that returns
                        // ERROR.
                        guestUser = context.Users.First(u => u.Id == guestUserId);

                        // Tops the guest up to the group balance with a FILL transaction: a group
                        // balance of 50 and a user balance of 20 adds 30. A user at or above the
                        // group balance is left unchanged.
                        if (guestUser.UserGroup.Balance > guestUser.Balance)
                        {
                            var transferResult = this.BalanceAdd(guestUserId.Value, guestUser.UserGroup.Balance - guestUser.Balance,
                                BalanceTransactionReason.FILL,
                                null, null, null, false, null, context);
                            if (transferResult != UserBalanceTransferResult.OK)
                                throw new Exception("Cannot fill the credit.");
                        }

                        // The slot is looked up again through this attempt's context to decide
                        // between reserving a free slot and joining an occupied one.
                        if (hostId.HasValue && slot.HasValue)
                        {
                            HostSlot kiosk = this.HostSlotGet(hostId.Value, slot.Value, context);

                            if (kiosk == null)
                            {
                                // A free slot gets a RESERVED session with zero credit and time,
                                // typed as the host's session type plus INDIVIDUAL.
                                UserSession session = new UserSession
                                {
                                    HostId = hostId.Value,
                                    UserId = guestUserId.Value,
                                    Credit = 0,
                                    Timeleft = 0,
                                    DateStarted = DateTime.Now,
                                    State = SessionState.RESERVED,
                                    SessionType = context.DemandFind<Host>(hostId.Value).SessionType.AddFlag(SessionType.INDIVIDUAL),
                                    Slot = slot.Value
                                };

                                // Exceptions are suppressed and the call's result is not checked,
                                // so result stays OK.
                                this.UserSessionAdd(session, context, throwExceptions: false);

                                result = UserReserveResult.OK;
                            }
                            else
                            {
                                if (hostId.HasValue && slot.HasValue)
                                {
                                    UserSession newSession = new UserSession
                                    {
                                        UserId = guestUserId.Value,
                                        State = SessionState.ACTIVE,
                                        SessionType = context.DemandFind<Host>(hostId.Value).SessionType.AddFlag(SessionType.INDIVIDUAL),
                                        HostId = hostId.Value,
                                        Slot = slot ?? 0,
                                    };

                                    // An occupied slot is joined with an ACTIVE session; a failed
                                    // join throws, which leads to a retry or ERROR.
                                    UserReserveResult joinResult = this.JoinSession(newSession, hostId.Value, context, throwExceptions: false);

                                    if (joinResult != UserReserveResult.OK)
                                        throw new Exception("Cannot reserve guest kiosk.");
                                    else
                                        result = UserReserveResult.NONE;
                                }
                            }
                        }
                    }
                }, MOBILE_PHONE_LENGTH, 100, 1000);

                // Runs for a newly reserved slot and for the no-slot case, where result keeps its
                // initial OK.
                if (result == UserReserveResult.OK)
                {
                    if (createdNewGuest)
                        this.OnPostUserCreate((UserMember)guestUser);
                    else this.OnPostUserUpdate((UserMember)guestUser);
                }

                // Without a guest id only the status is returned.
                if (!guestUserId.HasValue)
                    return new GuestReserveResult(result);

                GuestReserveResult ret = new GuestReserveResult(guestUserId.Value, result);
                ret.IsNewGuest = createdNewGuest;
                // The user entity is returned only for a guest created by this call.
                ret.Entity = createdNewGuest ? guestUser : null;
                return ret;
            }
            catch (Exception ex)
            {
                this.LogAddError("Guest reservation failed.", ex, LogCategories.DEFAULT);
                return new GuestReserveResult(UserReserveResult.ERROR);
            }
        }
    }
}
