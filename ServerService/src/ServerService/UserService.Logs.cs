/*
 * Reads user session history and login-session change records from the database, and creates new
 * user sessions. The public UserSessionInfoGet overloads open a non-proxy context and hand it to a
 * private worker, which fully loads its rows before the context is disposed.
 * UserLoginSessionInfoGet builds its filtered query through UserSessionChangeQueryGet and projects
 * it into UserLoginSessionInfo. UserSessionCreate adds a session and its matching change record,
 * then saves both in one SaveChanges call.
 */
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;

using SharedLib;
using User = Gizmo.DAL.Entities.User;
using System.ComponentModel.Composition;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.Hosting;
using System.Collections.Generic;
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Gizmo.Web.Api.Models;
using System.Linq.Expressions;

namespace ServerService{
	
	public partial class Service
	{
		public IEnumerable<UserSessionInfo> UserSessionInfoGet()
		{
			using (var cx = GetDbNonProxyContext())
			{
				return UserSessionInfoGet(null, cx);
			}
		}

		public IEnumerable<UserSessionInfo> UserSessionInfoGet(int userId)
		{
			using (var cx = GetDbNonProxyContext())
			{
				return UserSessionInfoGet(userId, cx);
			}
		}

		/// <summary>
		/// The result is built with ToList, so callers can enumerate it after the context they
		/// passed in is disposed.
		/// </summary>
		IEnumerable<UserSessionInfo> UserSessionInfoGet(int? userId, DefaultDbContext cx)
		{
			ThrowIfContextIsNull(cx);

			// The UserMember lookup runs only when an id is given. A null id lists sessions of all
			// users.
			if(userId != null)
				cx.DemandFind<UserMember>(userId.Value);

			// Sessions are ordered newest first by Id and read without tracking. With the
			// Take(500) below, only the 500 most recent sessions are returned.
			var sessionAsEnumerable = cx.Sessions.OrderByDescending(session => session.Id).AsNoTracking();

			var user = userId != null ? sessionAsEnumerable.AsQueryable().Where(session => session.UserId == userId) : sessionAsEnumerable.AsQueryable();

			// The usage totals are summed per usage subtype inside the query. The cast to int?
			// makes UsageSessionId null for a session with no usage rows, not 0.
			var userSessions = user.Take(500).Select(session => new 
			{
				session.UserId,
				session.Id,
				session.CreatedTime,
				session.EndTime,
				session.Span,
				session.BilledSpan,
				EndpointName = session.Host.Name,
				Charge = session.Usage.OfType<UsageRate>().Select(x => x.Total).Sum(),
				PrepaidFixed = session.Usage.OfType<UsageTimeFixed>().Select(x => x.Seconds).Sum(),
				PrepaidProdutTime = session.Usage.OfType<UsageTime>().Select(x => x.Seconds).Sum(),
				UsageSessionId = session.Usage.Select(usage => (int?)usage.UsageSessionId).FirstOrDefault()
			}).ToList();

			// This second pass runs in memory and copies each projected row into a
			// UserSessionInfo.
			var userSessionsWithHistory = userSessions.Select(session => 
			{
				UserSessionInfo userSessionInfo = new UserSessionInfo
				{
					UserId = session.UserId,
					Id = session.Id,
					CreatedTime = session.CreatedTime,
					EndTime = session.EndTime,
					Span = session.Span,
					BilledSpan = session.BilledSpan,
					EndpointName = session.EndpointName,
					Charge = session.Charge,
					PrepaidFixed = session.PrepaidFixed,
					PrepaidProdutTime = session.PrepaidProdutTime,
					UsageSessionId = session.UsageSessionId
				};

    			return userSessionInfo;
			}).ToList();

			return userSessionsWithHistory;
		}

		IEnumerable<UserLoginSessionInfo> UserLoginSessionInfoGet()
		{
			return UserLoginSessionInfoGet(userId: null);
		}

		/// <summary>
		/// Because of yield, the context is opened only when enumeration starts and is disposed
		/// when it ends. The row limit defaults to 500 newest changes, and a stored Slot of 0 is
		/// reported as null.
		/// </summary>
		public IEnumerable<UserLoginSessionInfo> UserLoginSessionInfoGet(int? userId = null, int? createdById = null, int? hostId = null, DateTime? start = null, DateTime? end = null, int? max = null)
		{
			using (var cx = GetDbContext())
			{
				var infos = UserSessionChangeQueryGet(userId, createdById, hostId, start, end, cx)
				.Select(CHANGE => new UserLoginSessionInfo
				{
					Id = CHANGE.Id,
					CreatedTime = CHANGE.CreatedTime,
					UserSessionId = CHANGE.UserSession.Id,
					UserSessionCreatedTime = (DateTime)CHANGE.UserSession.CreatedTime,
					UserSessionEndTime = CHANGE.UserSession.EndTime,
					UserSessionEndBalance = CHANGE.UserSession.EndBalance,
					UserSessionChargesTotal = CHANGE.UserSession.UserSessionSummary.UsageTotal,

					UserGroupId= CHANGE.User.UserGroupId,
					UserId = CHANGE.UserId,
					UserName = CHANGE.User.Login,

					CreatedById = CHANGE.CreatedById,
					CreatedByName = CHANGE.CreatedBy.Login,
					CreatedByUserGroupId = CHANGE.CreatedBy.UserGroupId,
					
					Slot = CHANGE.Slot != 0 ? CHANGE.Slot : null,
					HostId = CHANGE.HostId,
					HostName = CHANGE.Host.Name
				})
				.OrderByDescending(change => change.Id)
				.Take(max ?? 500)
				.ToList();

				// All rows are already loaded by ToList, so the query is finished before the first
				// item is yielded.
				foreach (var info in infos)
					yield return info;
			}
		}

		/// <summary>
		/// Each non-null filter narrows the query with AND; null filters are skipped.
		/// </summary>
		IQueryable<UserSessionChange> UserSessionChangeQueryGet(int? userId, int? createdById, int? hostId, DateTime? start, DateTime? end, DefaultDbContext cx)
		{
			ThrowIfContextIsNull(cx);

			IQueryable<UserSessionChange> changes = cx.SessionsChanges.AsNoTracking().AsQueryable();

			changes = userId				.HasValue	? changes.Where(CHANGE => CHANGE.UserId 		== userId) 		: changes;
			changes = createdById			.HasValue	? changes.Where(CHANGE => CHANGE.CreatedById 	== createdById) : changes;
			changes = hostId				.HasValue	? changes.Where(CHANGE => CHANGE.HostId 		== hostId) 		: changes;

			// With only start given, a change matches if its session is still open or ended at or
			// after start.
			if (start.HasValue && !end.HasValue)
			{
				changes = changes.Where(CHANGE => CHANGE.UserSession.EndTime ==null || CHANGE.UserSession.EndTime >= start);
			}
			if (end.HasValue && !start.HasValue)
			{
				// With only end given, any session created at or before end matches, because a
				// session cannot end before it was created.
				changes = changes.Where(CHANGE => CHANGE.UserSession.EndTime <= end || CHANGE.UserSession.CreatedTime <= end);
			}
			if (start.HasValue && end.HasValue)
			{
				// Overlap test. With start 10:00 and end 12:00, an open session created at 11:00
				// matches, but one that ended at 09:00 does not.
				changes = changes.Where(CHANGE => CHANGE.UserSession.CreatedTime <= end & (CHANGE.UserSession.EndTime == null | CHANGE.UserSession.EndTime >= start));

			}
			return changes;
		}

		UserSession UserSessionCreate(int userId, int hostId, int? slot, SessionState state, DefaultDbContext cx, int? initiatorId = null) 
		{
			ThrowIfContextIsNull(cx);

			var sessions = cx.Sessions;

			// Any existing session whose State has the Active flag blocks creation, whatever its
			// host.
			if (sessions.Any(x => x.UserId == userId && x.State.HasFlag(SessionState.Active)))
				throw new ArgumentException("Active user session already exists", "UserId");

			var session = new UserSession { UserId = userId, HostId = hostId, State = state, Slot = slot ?? 0 };

			// The change record copies the new session's Span and links to it through UserSession,
			// so saving writes both rows.
			var change = new UserSessionChange { State = state, HostId = hostId, UserId = userId, Span = session.Span, UserSession = session, Slot = slot ?? 0 };

			cx.SessionsChanges.Add(change);
			cx.Sessions.Add(session);

			// With an initiator, the session and its change get the same CreatedTime and
			// CreatedById, and both are flagged with IgnoreCreatedUpdate.
			if (initiatorId.HasValue) 
			{
				var now = InternalDate.Now;

				session.IgnoreCreatedUpdate 	= true;
				session.CreatedById 			= initiatorId;
				session.CreatedTime 			= now;

				change.IgnoreCreatedUpdate		= true;
				change.CreatedById				= initiatorId;
				change.CreatedTime				= now;
			}

			cx.SaveChanges();

			return session;
		}
	}
}
