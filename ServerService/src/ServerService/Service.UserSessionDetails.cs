/*
 * Builds a per-session report of user login segments within a date range, optionally narrowed by
 * user, operator and host. One database query returns every change row of each matching session,
 * each tagged with the session id. The rows are then grouped by session and walked in time order.
 * A row that opens a segment is added to the result, and a later Moved or Ended row writes end
 * time, logout operator and duration back onto that same object.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using Gizmo.DAL.Entities;
using ReportEngine.Converters;
using ServerService.Reporting;
using SharedLib;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, Microsoft.Extensions.Hosting.IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, Gizmo.DAL.IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, Gizmo.DAL.IDBRepository, Gizmo.DAL.Contexts.IGizmoDbContextProviderConcrete, Gizmo.Server.Services.Repositories.IEventSource, Gizmo.Server.Services.IClientEventMessageProcessorService, Gizmo.Server.Services.Repositories.IDatabaseLogService, Gizmo.Server.Services.Repositories.IDatabaseTransactionsService
    {
        #region Reports

        public async Task<List<UserSessionDetailsDTO>> GetUserSessionDetailsAsync(DateTime dateFrom, DateTime dateTo, int? userId, int? operatorId, int? hostId)
        {
            var result = new List<UserSessionDetailsDTO>();
            // Resolved once, outside the query, so guest users get the localized label inside the
            // projection.
            var guestLiteral = ResourceManager.GetString("REPORTS_GUEST");

            using (var cx = GetDbNonProxyContext())
            {
                // Keeps sessions that overlap the range: they end on or after dateFrom, or are
                // still open, and start before dateTo. The operator filter only pre-selects
                // sessions where that operator created at least one change; the exact
                // login-operator match is made later, in memory.
                var query = from session in cx.Sessions
                            join change in cx.SessionsChanges on session.Id equals change.UserSessionId
                            where (session.EndTime >= dateFrom || !session.EndTime.HasValue)
                                  && session.CreatedTime < dateTo
                                  && (!userId.HasValue || userId.Value == session.UserId)
                                  && (!operatorId.HasValue || cx.SessionsChanges.Any(c => c.UserSessionId == session.Id && c.CreatedById == operatorId.Value))
                            select new UserSessionDetailsDTO
                            {
                                // The session id, not the change id, so the rows can be grouped
                                // per session below.
                                Id = session.Id,
                                UserId = change.UserId,
                                UserGroupId = change.User.UserGroupId,
                                UserName = change.User is UserGuest ? guestLiteral : change.User.Username,
                                HostId = change.HostId,
                                HostName = change.Host.Name,
                                HostNumber = change.Host.Number,
                                Slot = change.Slot,
                                StartTime = change.CreatedTime,
                                LoginOperatorId = change.CreatedById,
                                LoginOperatorName = cx.UsersOperator
                                    .Where(o => o.Id == change.CreatedById)
                                    .Select(o => o.Username)
                                    .FirstOrDefault(),
                                State = change.State
                            };

                // Each row is one change, so a session with three changes yields three rows.
                var sessionChanges = await query.ToListAsync();

                var groupedSessions = sessionChanges
                    .GroupBy(g => g.Id)
                    .Select(a => new { SessionId = a.Key, UserSessionChanges = a.ToList() })
                    .ToList();

                foreach (var groupedSession in groupedSessions)
                {
                    // The most recent segment that can still be closed or resumed; it points at
                    // the same object already added to result, so closing it updates the report
                    // row.
                    UserSessionDetailsDTO previous = null;

                    foreach (var change in groupedSession.UserSessionChanges.OrderBy(a => a.StartTime))
                    {
                        // A fresh object per change, so setting end and logout fields on it leaves
                        // the query rows untouched.
                        var current = new UserSessionDetailsDTO
                        {
                            Id = change.Id,
                            UserId = change.UserId,
                            UserGroupId = change.UserGroupId,
                            UserName = change.UserName,
                            HostId = change.HostId,
                            HostName = change.HostName,
                            HostNumber = change.HostNumber,
                            Slot = change.Slot,
                            StartTime = change.StartTime,
                            LoginOperatorId = change.LoginOperatorId,
                            LoginOperatorName = change.LoginOperatorName,
                            State = change.State
                        };

                        if (previous != null)
                        {
                            if (current.State == SessionState.Moved || current.State == SessionState.Ended)
                            {
                                // Example: Active at 10:00 on host A, then Moved at 10:30 to host
                                // B. The first row gets EndTime 10:30, TotalMinutes 30 and
                                // MoveHostName B.
                                previous.EndTime = current.StartTime;
                                previous.LogoutOperatorId = current.LoginOperatorId;
                                previous.LogoutOperatorName = current.LoginOperatorName;
                                previous.TotalMinutes = previous.EndTime.HasValue
                                    ? (decimal)previous.EndTime.Value.Subtract(previous.StartTime.Value).TotalMinutes
                                    : decimal.Zero;
                                // The cast truncates fractional minutes, so 30.9 becomes 30.
                                previous.Duration = DateConverters.MinutesToHoursString((long)previous.TotalMinutes);

                                if (current.State == SessionState.Moved)
                                {
                                    previous.MoveHostName = current.HostName;
                                }
                            }
                        }

                        // A segment opens with the first Active change of a session, with an
                        // Active change after a paused one, or with any move. Plain Active changes
                        // after that do not add rows.
                        if ((current.State == SessionState.Active && (previous == null || previous.State.HasFlag(SessionState.Paused)))
                            || current.State == SessionState.Moved)
                        {
                            // The host filter is applied only to emitted rows, so a row excluded
                            // here can still become previous and be closed by a later change.
                            if (!hostId.HasValue || current.HostId == hostId.Value)
                            {
                                if (previous != null && previous.State.HasFlag(SessionState.Paused))
                                {
                                    // When resuming from a pause, the row keeps the operator of
                                    // the paused row instead of the one who resumed it.
                                    current.LoginOperatorId = previous.LoginOperatorId;
                                    current.LoginOperatorName = previous.LoginOperatorName;
                                }

                                if (!operatorId.HasValue || current.LoginOperatorId == operatorId.Value)
                                    result.Add(current);
                            }
                        }

                        // Paused changes that follow an earlier row never become previous, so only
                        // a first change in the Paused state can make a later Active row count as
                        // a resume.
                        if ((current.State == SessionState.Active && previous != null && previous.State.HasFlag(SessionState.Paused))
                            || current.State == SessionState.Moved
                            || current.State == SessionState.Ended
                            || previous == null)
                        {
                            previous = current;
                        }
                    }
                }
            }

            // Segments from all sessions are merged into one list in start-time order.
            return result.OrderBy(a => a.StartTime).ToList();
        }

        #endregion
    }
}
