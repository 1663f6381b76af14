using System;
using System.Collections.Generic;
using System.Linq;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using SharedLib;

namespace ServerService
{
	public partial class Service
	{
        /// <summary>
        /// Get login session info, includes login and logout times, host and users who added or edited the session
        /// </summary>
        /// <param name="userId">Optional, Specify userId to filter sessions to contains sessions of this user only</param>
        /// <param name="createdById">Optional, Specify createdById to filter sessions to contains sessions of user who did first change, usually user who started the session.</param>
        /// <param name="hostId">Optional, Specify hostId to filter sessions to contains sessions that happened in this host only</param>
        /// <param name="start">Optional, Sets the time from which to start during filtering sessions</param>
        /// <param name="end">Optional, Sets the time at which to end during filtering sessions</param>
        /// <param name="max">Optional, max number of sessions in the result set, all sessions are returned when not set</param>
        /// <returns>List of UserLoginSessionInfo contains session id, session user id, login/logout times, host and users info.</returns>
        /// <exception cref="ArgumentOutOfRangeException">Max parameter was zero or less</exception>
        public IEnumerable<UserLoginSessionInfo> GetLastSessionInfo(int? userId, int? createdById, int? hostId, DateTime? start, DateTime? end, int? max)
        {
			// Because the method uses yield return, this check runs only when enumeration starts,
			// not when the method is called.
			if (max.HasValue && max <= 0)
				throw new ArgumentOutOfRangeException(nameof(max));
			// The context lives until enumeration finishes or the enumerator is disposed. The
			// ToList below loads all data before any row is yielded.
			using var db = this.GetDbNonProxyContext();
            var changes = this.UserSessionChangeQueryGet(userId, createdById, hostId, start, end, db);
            // Filtered changes only choose which sessions appear. Each session then brings all of
            // its own changes, ordered by Id, including changes outside the filter.
            var query = changes
                .GroupBy(CHANGE => CHANGE.UserSession)
                .Select(SESSION => new
                {
                    SessionId = SESSION.Key.Id,
                    SESSION.Key.UserId,
                    CreatedById = SESSION.Key.CreatedById,
                    CreatedTime = SESSION.Key.CreatedTime,
                    EndTime = SESSION.Key.EndTime,
                    HostId = SESSION.Key.HostId,
                    Changes = SESSION.Key.UserSessionChanges.OrderBy(CHANGE => CHANGE.Id)
                        .Select(CHANGE => new
                        {
                            CHANGE.Id,
                            CHANGE.CreatedTime,
                            CHANGE.CreatedById,
                            CHANGE.State,
                            CHANGE.Slot,
                            CHANGE.HostId
                        })
                });
            // max limits sessions, not result rows. A session with three Active changes yields
            // three rows, so max 2 can return more than two items.
            var grouped = (max.HasValue ? query.Take(max.Value) : query)
                .ToList();
			foreach (var session in grouped)
			{
				// Each Active change is treated as a separate login, so one session gives one row
				// per login, in change Id order.
				foreach (var ACTIVE_CHANGE in session.Changes
                    .Where(CHANGE => CHANGE.State == SessionState.Active)
                    .ToList())
				{
                    var loginInfo = new UserLoginSessionInfo()
                    {
                        SessionId = session.SessionId,
                        UserId = session.UserId,
                        HostId = ACTIVE_CHANGE.HostId,
                        LoginTime = ACTIVE_CHANGE.CreatedTime,
                        LoggedInById = ACTIVE_CHANGE.CreatedById
                    };
                    // This takes the lowest-Id Suspended or Hold change on the same host among all
                    // of the session's changes that come after this Active change in Id order.
                    var state_changes_only = session.Changes
                            .Where(CHANGE => CHANGE.Id > ACTIVE_CHANGE.Id)
                            .Where(CHANGE => CHANGE.State == SessionState.Suspended || CHANGE.State == SessionState.Hold)
                            .Where(CHANGE => CHANGE.HostId == ACTIVE_CHANGE.HostId)
                            .FirstOrDefault();
				    // When nothing matches, LogoutTime, LoggedOutById and MoveHostId stay unset.
				    if (state_changes_only != null)
				    {
					    switch (state_changes_only.State)
					    {
						    case SessionState.Suspended:
							    loginInfo.LogoutTime = state_changes_only.CreatedTime;
							    loginInfo.LoggedOutById = state_changes_only.CreatedById;
							    break;
                            // Hold is the only state that fills MoveHostId, which is taken from
                            // the matched change's HostId.
                            case SessionState.Hold:
                                loginInfo.LogoutTime = state_changes_only.CreatedTime;
                                loginInfo.LoggedOutById = state_changes_only.CreatedById;
                                loginInfo.MoveHostId = state_changes_only.HostId;
							    break;
						    default:
							    break;
					    }
				    }

				    yield return loginInfo;
				}
			}
		}
    }
}
