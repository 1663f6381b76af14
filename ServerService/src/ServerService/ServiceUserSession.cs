/*
 * Tracks user sessions for billing and state notification. GetEndedSessionsAsync advances the time
 * counters of active and grace sessions by the time since the last check, and returns those that
 * have used up their time or grace period. GetUnbilledSessionsAsync applies the same tests without
 * changing anything. GetActiveSessionStateChangesAsync reads session state rows newer than the one
 * kept in MinimumId and then advances it. NotifyCachedSessionChangesAsync pushes those changes to
 * a repository, then closes or suspends local sessions on hosts that exceed the session limit or
 * lack a known endpoint.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server;
using Gizmo.Server.Services;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.Primitives;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using UsageDTO = Gizmo.DAL.Entities.Usage;

namespace ServerService
{
    public partial class Service
    {
        #region Public Methods

        public async Task<List<UserSession>> GetPendingSessionsAsync(int hostId)
        {
            using var cx = GetDbNonProxyContext();
            // HasFlag treats State as flags, so any session of the host whose state includes the
            // Active bit is returned.
            return (await cx.Sessions.AsNoTracking()
                    .Where(x => x.HostId == hostId && x.State.HasFlag((Enum)SharedLib.SessionState.Active))
                    .ToListAsync()).ToList();
        }

        public async Task<List<UserSession>> GetEndedSessionsAsync(int gracePeriod)
        {
            var endedSessions = new HashSet<UserSession>();

            // The elapsed time is taken in minutes, and the same amount is added to Span or
            // GraceSpan below; nothing changes if the clock has not moved past _lastCheckTime.
            var elapsedSeconds = (DateTime.Now - _lastCheckTime).TotalMinutes;
            if (elapsedSeconds > 0)
            {
                var _elapsedSeconds = (decimal)elapsedSeconds;
                using var cx = GetDbNonProxyContext();

                using var dbTransaction = cx.Database.BeginTransaction();

                var mySessions = await cx.Sessions.Where(ses =>

                 (ses.State == SharedLib.SessionState.Active || ses.State == SharedLib.SessionState.Grace)
                 ).ToListAsync();

                foreach (var session in mySessions)
                {
                    if (session.State == SharedLib.SessionState.Active)
                    {

                        // An active session ends once its span, minus pause, grace and already
                        // billed time, reaches zero or more: Span 10, PauseSpanTotal 2,
                        // GraceSpanTotal 1 and BilledSpan 5 leave 2, so the session is returned.
                        session.Span += _elapsedSeconds;

                        if (session.Span - session.PauseSpanTotal - session.GraceSpanTotal - session.BilledSpan >= 0)
                        {
                            endedSessions.Add(session);
                        }
                    }
                    else
                    {
                        // A grace session ends once its accumulated grace time reaches
                        // gracePeriod.
                        session.GraceSpan += _elapsedSeconds;
                        if (session.GraceSpan >= gracePeriod)
                        {
                            endedSessions.Add(session);
                        }
                    }

                };

                await cx.SaveChangesAsync();

                dbTransaction.Commit();
            }

            // The check time is reset even when no time elapsed, so the next call measures from
            // now.
            _lastCheckTime = DateTime.Now;



            return endedSessions.ToList();
        }

        public async Task<List<UserSession>> GetUnbilledSessionsAsync(int gracePeriod)
        {
            using var cx = GetDbNonProxyContext();
            IQueryable<UserSession> sessions = ((IQueryable<UserSession>)cx.Sessions.AsNoTracking());

            // All sessions are loaded before filtering. Since && binds tighter than ||, a session
            // qualifies if it is active with no unbilled time left, or if it is in grace with
            // GraceSpan at least gracePeriod.
            var unbilledSessions = (await sessions.ToListAsync()).Where(session => session.State == SharedLib.SessionState.Active &&
                                        session.Span - session.PauseSpanTotal - session.GraceSpanTotal - session.BilledSpan >= 0 ||
                                        session.State == SharedLib.SessionState.Grace && session.GraceSpan >= gracePeriod).ToList();

            return unbilledSessions;
        }

        public async Task<UserSessionInfo> GetUserSessionInfo(int sessionId)
        {
            UserSessionInfo result = null;

            using (var cx = GetDbNonProxyContext())
            {
                IQueryable<UserSession> sessions = cx.Sessions.AsNoTracking();

                var session = await sessions.Where(x => x.Id == sessionId)
                    .Select(x => new
                    {
                        x.UserId,
                        x.CreatedTime,
                        x.EndTime,
                        x.Span,
                        x.BilledSpan,

                        x.EndpointName,
                        x.Charge,
                        x.PrepaidFixed,
                        x.PrepaidProdutTime,

                        x.UsageSessionId
                    }).FirstOrDefaultAsync();

                result = new UserSessionInfo
                {
                    UserId = session.UserId,
                    StartTime = session.CreatedTime,
                    EndTime = session.EndTime,
                    Span = session.Span,
                    BilledSpan = session.BilledSpan,

                    EndpointName = session.EndpointName,
                    Charge = session.Charge ?? 0,
                    PrepaidFixed = session.PrepaidFixed ?? 0,
                    PrepaidProdutTime = session.PrepaidProdutTime ?? 0,
                    UseageSessionId = session.UsageSessionId
                };

                // IsFirstUsageSession is true when no user session with a lower id belongs to the
                // same usage session; a session without a usage session is always first.
                if (session.UsageSessionId != null)
                {
                    var usageSession = await cx.Usage.AsNoTracking().OfType<UsageUserSession>().Where(usage => usage.UsageSessionId == session.UsageSessionId).ToListAsync();

                    result.IsFirstUsageSession = !(usageSession.Any(x => x.UserSessionId < sessionId));


                    // When no earlier user session has a UsageRate entry, the start fee is added
                    // and the minimum fee applied: Charge 3, StartFee 1 and MinimumFee 5 give 5,
                    // while Charge 6 gives 7.
                    if (!usageSession.OfType<UsageRate>().Any(x => x.UserSessionId < sessionId))
                    {
                        var fees = await cx.UsageSessions.AsNoTracking().Where(x => x.Id == session.UsageSessionId)
                               .Select(x => new
                               {
                                   StartFee = x.StartFee,
                                   MinimumFee = x.MinimumFee
                               }).SingleAsync();

                        var RESULT = result.Charge + fees.StartFee;
                        if (RESULT < fees.MinimumFee)
                            result.Charge = fees.MinimumFee;
                        else
                            result.Charge = RESULT;

                    }


                }
                else
                {
                    result.IsFirstUsageSession = true;
                }
            }

            return (UserSessionInfo)result;
        }


        public async Task<Dictionary<int, SharedLib.SessionState>> GetActiveSessionStateChangesAsync(bool createTable)
        {
            // MinimumId holds the newest state row already reported, and only rows with a greater
            // Id are read on this call.
            var ACTIVE_CHANGE = MinimumId;

            using var cx = GetDbNonProxyContext();
            // For each user only the last row in the loaded order is kept, so a user with changes
            // Active then Closed reports Closed.
            var states =
                   (await cx.SessionStates.ToListAsync())
                    .Where(CHANGE => CHANGE.Id > ACTIVE_CHANGE.Id)
                    .Where(x => x.UserId > 0)
                    .GroupBy(x => x.UserId, (user, logs) => logs.Last())
                     .Select(x => new
                     {
                         x.Id,
                         x.UserId,
                         x.HostId,
                         x.State
                     })
                    .ToDictionary(x => x.UserId, x => x.State);
            if (states.Count > 0)
                MinimumId = cx.SessionStates.Where(x => x.UserId > 0).OrderByDescending(x => x.Id).First();
            return states;
        }

        public async Task NotifyCachedSessionChangesAsync(Gizmo.Server.Logic.INotifyPropertyChangedGizmoRepository instance, int gracePeriod, int maxSessions)
        {
            if (instance != null)
            {
                var states = await GetActiveSessionStateChangesAsync(false);

                if (states.Count > 0)
                {
                    using (var cx = GetDbNonProxyContext())
                    {
                        foreach (var state in states)
                        {
                            var endpointName = string.Empty;
                            if (state.Value == SharedLib.SessionState.Active)
                            {
                                // The endpoint name comes from the user's session with the
                                // greatest RowVersion; it stays empty for any state other than
                                // Active.
                                endpointName = cx.Sessions
                                                .Where(session => session.UserId == state.Key)
                                                .OrderBy(session => session.RowVersion)
                                                .ToList()
                                                .Last().EndpointName;

                            }

                            instance.UpdateState(state.Key, state.Value, endpointName);
                        }
                    }
                }

                using (var cx = GetDbNonProxyContext())
                {
                    foreach (var host in instance.Hosts)
                    {
                        var userSessions = host.GetLocalSessions().ToList();
                        
                        // A host with more local sessions than maxSessions has all of them closed.
                        // Otherwise, if its endpoint has no entry in EndpointDevices, all its
                        // sessions are suspended.
                        if (userSessions.Count > maxSessions)
                            userSessions.ForEach(CloseSession);
                        else if (!instance.EndpointDevices.ContainsKey(host.Endpoint))
                            userSessions.ForEach(SuspendSession);
                        
                        // Both local functions reuse the context opened for the host loop.
                        void CloseSession(Gizmo.DAL.Entities.UserSession userSession)
                            => UserSessionSetState(userSession.Id, SharedLib.SessionState.Closed, cx);
                        
                        void SuspendSession(Gizmo.DAL.Entities.UserSession userSession)
                            => UserSessionSetState(userSession.Id, SharedLib.SessionState.Suspended, cx);
                    }
                }
            }
        }
        #endregion
    }
}
