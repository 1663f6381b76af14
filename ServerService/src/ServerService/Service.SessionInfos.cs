/*
 * Reads session data from the database for callers: the last logout time of a host, the active
 * usage sessions overall or for one user, and the sessions that are currently open. Each public
 * method opens its own context and disposes it before returning, so every query is run and turned
 * into a list first. The two parameterless-style usage readers build a query of active usage
 * sessions and pass it to the overload that takes a query, which runs it and maps each row to a
 * UsageSessionInfo.
 */
using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using HDMIDevice;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ValueGeneration.Internal;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using Serilog;
using SharedLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Management;
using System.Security.Authentication;
using System.Security.Claims;
using static System.Net.Mime.MediaTypeNames;
using Microsoft.Extensions.Logging;

namespace ServerService
{
    /// <summary>
    /// Gizmo Pc Service
    /// </summary>
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService,
        IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService,
#pragma warning disable CS0618
        IConfigurableService,
#pragma warning restore CS0618
        IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService,
        IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, Gizmo.Server.Services.Repositories.IDatabaseTransactionsService
    {
        public DateTime? GetLastHostUserLogout(int hostId)
        {
            using (var dbContext = GetDbNonProxyContext())
            {
                // State is tested with HasFlag, so a session counts as ended even if other flags
                // are also set. The newest ended session is picked by highest Id, and its
                // end time is returned. The result is null when the host has no ended
                // session.
                return dbContext.Sessions.AsNoTracking().Where(x => x.HostId == hostId && x.State.HasFlag(SessionState.Ended)).OrderByDescending(x => x.Id).FirstOrDefault()?.EndTime;
            }
        }
        public IEnumerable<UsageSessionInfo> UsageSessionActiveInfoGet()
        {
            using (var db = GetDbContext())
            {
                // Only active usage sessions are read, without change tracking; the query is run
                // inside the overload below while this context is still open.
                var qry = db.UsageSessions.AsNoTracking().Where(us => us.IsActive).AsQueryable();
                return UsageSessionActiveInfoGet(qry);
            }
        }
        public UsageSessionInfo UsageSessionActiveInfoGet(int userId)
        {
            using (var db = GetDbContext())
            {
                //Demand existance of user
                db.DemandFind<UserMember>(userId);
                // The user filter comes after the existence check, so an unknown user fails
                // instead of yielding null; with no active session the result is null, and with
                // several, the first row the query returns wins.
                var qry = db.UsageSessions.AsNoTracking().Where(us => us.IsActive).Where(us => us.UserId == userId).AsQueryable();
                return UsageSessionActiveInfoGet(qry).FirstOrDefault();
            }
        }
        public IEnumerable<UsageSessionInfo> UsageSessionActiveInfoGet(IQueryable<UsageSession> baseQuery)
        {
            // ToList runs the caller's query at once, so the context behind baseQuery must still
            // be open when this overload is called.
            var res = baseQuery.ToList().Select(us =>
            {
                var usi = new UsageSessionInfo
                {
                    UsageSessionId = us.Id,
                    UserId = us.UserId,
                };
                // When CurrentUsageId is null, or the usage is none of the three checked types,
                // CurrentUsageType and TimePorduct keep their default values.
                if (us.CurrentUsageId.HasValue)
                {
                    // A rate usage sets only the type; TimePorduct stays unset.
                    if (us.CurrentUsage is UsageRate ur)
                    {
                        usi.CurrentUsageType = UsageType.Rate;
                    }
                    else if (us.CurrentUsage is UsageTime ut)
                    {
                        // The product name comes from the usage's invoice line and is null when
                        // that line is missing.
                        usi.TimePorduct = ut.InvoiceLine?.ProductName;
                        usi.CurrentUsageType = UsageType.Time;
                    }
                    else if (us.CurrentUsage is UsageTimeFixed utf)
                    {
                        usi.TimePorduct = utf.InvoiceLine?.ProductName;
                        usi.CurrentUsageType = UsageType.TimeFixed;
                    }
                }
                return usi;
            });
            // This second ToList forces the mapping to run now, before the caller's context is
            // disposed, so callers get a finished list.
            return res.ToList();
        }
        public IEnumerable<OpenSessionInfo> UserSessionOpenInfoGet()
        {
            using (var dbContext = GetDbNonProxyContext())
            {
                // HasFlag means a session with Active plus other flags still counts as open.
                var openSessions = dbContext.Sessions.Where(session => session.State.HasFlag(SessionState.Active));
                // LastActivation takes the Span of the highest-Id change whose state is exactly
                // Active. If there is no such change, it gets the type's default value.
                return openSessions.Select(session => new OpenSessionInfo()
                {
                    SessionId = session.Id,
                    UserId = session.UserId,
                    HostId = session.HostId,
                    State = session.State,
                    Slot = session.Slot,
                    Span = session.Span,
                    LastActivation = session.UserSessionChanges.OrderByDescending(change => change.Id).Where(change => change.State == SessionState.Active).Select(activation => activation.Span).FirstOrDefault(),
                }).ToList();
            }
        }
    }
}
