/*
 * Serves read-only HTTP endpoints that compute statistics from stored user sessions: total session
 * time per user, login counts, distinct user counts and host usage time. Each action opens its own
 * non-proxy database context, adds optional filters to an EF query one at a time, and disposes the
 * context when it returns. Session and login stats leave out guest users, but host usage does not.
 * HostUsage and the two name-based host actions all delegate to the id-based action, which does
 * the summing.
 */
using Gizmo.DAL.Entities;
using Gizmo.Server.Web.Api.Controllers;
using Microsoft.AspNetCore.Mvc;
using ServerService.Web.Api.Controllers.Models;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using System.Net;

namespace ServerService.Web.Api.Controllers
{
    [ApiVersion("1.0")]
    public class StatsController : SecuredControllerWithServiceBase
    {
        #region Constructor(s)
        public StatsController(Service service) : base(service)
        {
        }
        #endregion

        #region Actions - SessionTime
        [Route("session"), HttpGet]
        public async Task<ActionResult<IEnumerable<UserSessionStat>>> SessionTimeAsync(int? userId, int? max, DateTime? start, DateTime? end)
        {
            using var db = Service.GetDbNonProxyContext();
            // Guest sessions are dropped first, so every later filter and aggregate sees only
            // non-guest users.
            var query = db.Sessions.Where(session => !(session.User is UserGuest)).AsQueryable();

            if (userId.HasValue)
            {
                // The member lookup runs only when an id is given. The filter that follows keeps
                // only that user's sessions, so the result has at most one entry.
                await db.DemandFindAsync<Gizmo.DAL.Entities.UserMember>(userId.Value);
                query = query.Where(x => x.UserId == userId);
            }

            // Both bounds are inclusive and test creation time only. A session created inside the
            // range counts in full, even if it runs past end.
            if (start.HasValue)
                query = query.Where(x => x.CreatedTime >= start.Value);

            if (end.HasValue)
                query = query.Where(x => x.CreatedTime <= end.Value);

            // The ordering by summed span comes before Take, so max keeps the users with the most
            // time. All sessions in a group share one UserId, so the name taken from the first
            // session is that user's name.
            var statsQuery = query.GroupBy(session => session.UserId)
                .OrderByDescending(session => session.Sum(session => session.Span))
                .Select(
                    group => new
                    {
                        UserId = group.Key,
                        UserName = group.FirstOrDefault().User.Username,
                        Span = group.Sum(session => session.Span)
                    }
                );

            if (max.HasValue)
                statsQuery = statsQuery.Take(max.Value);

            var sessions = await statsQuery.ToListAsync();

            // Span is read as seconds. For example, a sum of 5400 becomes a TotalSpan of 1:30:00.
            return Ok(sessions.Select(stat => new UserSessionStat { UserId = stat.UserId, Username = stat.UserName, TotalSpan = TimeSpan.FromSeconds(stat.Span) }).ToList());
        }
        #endregion

        #region Actions - UserLogins
        [Route("user/logins/unique"), HttpGet]
        public async Task<ActionResult<int>> UserLoginsUniqueAsync(DateTime? start, DateTime? end)
        {
            using var db = Service.GetDbNonProxyContext();
            var query = db.Sessions.Where(session => !(session.User is UserGuest)).AsQueryable();

            if (start.HasValue) query = query.Where(x => x.CreatedTime >= start.Value);
            if (end.HasValue) query = query.Where(x => x.CreatedTime <= end.Value);

            // Grouping by user before counting gives the number of distinct non-guest users with a
            // session created in the range, not the number of sessions.
            var count = await query.GroupBy(x => x.UserId).CountAsync();
            return count;
        }
        [Route("user/logins"), HttpGet]
        public async Task<ActionResult<int>> UserLoginsAsync(DateTime? start, DateTime? end)
        {
            using var db = Service.GetDbNonProxyContext();
            var query = db.Sessions.Where(session => !(session.User is UserGuest)).AsQueryable();

            if (start.HasValue) query = query.Where(x => x.CreatedTime >= start.Value);
            if (end.HasValue) query = query.Where(x => x.CreatedTime <= end.Value);

            // Each matching session counts as one login, so a user with three sessions adds three.
            var count = await query.CountAsync();
            return count;
        }
        #endregion

        #region Actions - SpanTime
        [Route("host/use"), HttpGet]
        public object HostUsage(DateTime? start, DateTime? end)
        {
            // Passing null for both groups means no host or user group filter is applied.
            return HostUsageWithHostGroupAndUserGroup(null, null, start, end);
        }

        [Route("host/{hostGroupName}/use"), HttpGet]
        public object HostUsageWithHostGroupName([Required] string hostGroupName, DateTime? start, DateTime? end)
        {
            int? hostGroupId = null;
            using (var db = Service.GetDbNonProxyContext())
            {
                // A blank or whitespace name leaves hostGroupId null, so the call falls through to
                // usage with no host group filter.
                if (!string.IsNullOrWhiteSpace(hostGroupName))
                {
                    // Both sides are lowercased for a case-insensitive match. SingleOrDefault
                    // yields null when no group matches, which returns 404. It throws if two names
                    // differ only in case.
                    hostGroupId = db.HostGroups.Where(HOST_GROUP => hostGroupName.ToLower() == HOST_GROUP.Name.ToLower()).Select(HOST_GROUP => (int?)HOST_GROUP.Id).SingleOrDefault();
                    if (!hostGroupId.HasValue) return StatusCode((int)HttpStatusCode.NotFound);
                }
            }
            return HostUsageWithHostGroupAndUserGroup(hostGroupId, null, start, end);
        }

        [Route("host/{hostGroupName}/{userGroupName}/use"), HttpGet]
        public object HostUsageWithRequiredUserGroupName([Required] string hostGroupName, [Required] string userGroupName, DateTime? start, DateTime? end)
        {
            int? hostGroupId = null;
            int? userGroupId = null;
            using (var db = Service.GetDbNonProxyContext())
            {
                if (!string.IsNullOrWhiteSpace(hostGroupName))
                {
                    hostGroupId = db.HostGroups.Where(HOST_GROUP => hostGroupName.ToLower() == HOST_GROUP.Name.ToLower()).Select(HOST_GROUP => (int?)HOST_GROUP.Id).SingleOrDefault();
                    if (!hostGroupId.HasValue) return StatusCode((int)HttpStatusCode.NotFound);
                }

                if (!string.IsNullOrWhiteSpace(userGroupName))
                {
                    // The user group name is resolved the same way, after the host group, and
                    // returns 404 if no group matches.
                    userGroupId = db.UserGroups.Where(USER_GROUP => userGroupName.ToLower() == USER_GROUP.Name.ToLower()).Select(USER_GROUP => (int?)USER_GROUP.Id).SingleOrDefault();
                    if (!userGroupId.HasValue) return StatusCode((int)HttpStatusCode.NotFound);
                }
            }
            return HostUsageWithHostGroupAndUserGroup(hostGroupId, userGroupId, start, end);
        }

        /// <summary>
        /// The existence checks also apply when ids arrive directly in the route. An unknown id
        /// gives 404 instead of a zero total.
        /// </summary>
        [Route("host/{hostGroupId:int?}/{userGroupId:int?}/use"), HttpGet]
        public object HostUsageWithHostGroupAndUserGroup([FromRoute] int? hostGroupId, [FromRoute] int? userGroupId, DateTime? start, DateTime? end)
        {
            using (var db = Service.GetDbNonProxyContext())
            {
                if (hostGroupId.HasValue)
                    if (!db.HostGroups.Where(HOST_GROUP => HOST_GROUP.Id == hostGroupId).Any()) return StatusCode((int)HttpStatusCode.NotFound);

                if (userGroupId.HasValue)
                    if (!db.UserGroups.Where(USER_GROUP => USER_GROUP.Id == userGroupId).Any()) return StatusCode((int)HttpStatusCode.NotFound);

                // The query is read only, so change tracking is switched off.
                IQueryable<Gizmo.DAL.Entities.UserSession> query = db.Sessions.AsNoTracking().AsQueryable();
                if (hostGroupId.HasValue) query = query.Where(SESSION => SESSION.Host.HostGroupId == hostGroupId.Value);
                if (userGroupId.HasValue) query = query.Where(SESSION => SESSION.User.UserGroupId == userGroupId.Value);
                if (start.HasValue) query = query.Where(SESSION => SESSION.EndTime == null || SESSION.EndTime > start.Value);
                // Sessions that overlap the range are kept: created before end, and ended after
                // start or still running. Their time is clipped to the range below.
                if (end.HasValue) query = query.Where(SESSION => SESSION.CreatedTime < end.Value);

                var span = 0d;
                if (!start.HasValue && !end.HasValue)
                {
                    // With no range, the stored Span values are summed in the database.
                    // DefaultIfEmpty makes an empty set sum to 0.
                    span = query.Select(SESSION => SESSION.Span).DefaultIfEmpty().Sum();
                }
                else
                {
                    // Zero-span sessions are skipped. The rest are loaded into memory because the
                    // clipping depends on DateTime.Now and on nullable comparisons.
                    var sessionsInfo = query.Where(SESSION => SESSION.Span > 0).Select(SESSION => new { SESSION.CreatedTime, SESSION.EndTime }).ToList();
                    span = sessionsInfo.Select(SI =>
                    {
                        // When start is null the lifted comparison is false, so the session's own
                        // creation time is used.
                        var start2 = start > SI.CreatedTime ? start : SI.CreatedTime;
                        // A missing bound keeps the session's end. A null end on the session falls
                        // back to local now, or to end if that is earlier. For example, a session
                        // from 10:00 to 12:00 with start 11:00 counts 3600 seconds.
                        var end2 = end < SI.EndTime ? end : SI.EndTime; end2 = end2 ?? (end < DateTime.Now ? end : DateTime.Now);
                        // By this point end2 is never null, because the fallback above supplies a
                        // value. The clipped length in seconds becomes this session's share of the
                        // total.
                        var span2 = end2.Value.Subtract(start2.Value);
                        return (span2.TotalSeconds);
                    }).DefaultIfEmpty().Sum();
                }
                // The total is in seconds, summed over the sessions that were kept.
                var result = new SpanResult(span);
                return result;
            }
        }
        #endregion
    }
}
