/*
 * Exposes user sessions through three GET endpoints: all sessions, active sessions, and extended
 * information for active sessions. The first two copy each session from the service into a
 * Models.UserSession field by field and return a materialized list. The third returns the
 * service's result unchanged.
 */
using Gizmo.DAL.Entities;
using Gizmo.Server.Services.Repositories;
using Gizmo.Server.Web.Api.Controllers;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using ServerService.Web.Api.Controllers.Models;
using System.ComponentModel.DataAnnotations;

namespace ServerService.Web.Api.Controllers
{
    [ApiVersion("1.0")]
    public class UserSessionsController : SecuredControllerWithServiceBase
    {
        public UserSessionsController(Service service)
            : base(service)
        {
        }

        [HttpGet]
        public IEnumerable<Models.UserSession> Get()
        {
            // GetActive copies the same field list, so a field added to Models.UserSession has to
            // be set in both places.
            List<Models.UserSession> retVal =
                Service.UserSessionGet()
                .Select(a =>
                new Models.UserSession
                {
                    Id = a.Id,
                    UserId = a.UserId,
                    HostId = a.HostId,
                    State = a.State,
                    Span = a.Span,
                    BilledSpan = a.BilledSpan,
                    PendTime = a.PendTime,
                    PendSpan = a.PendSpan,
                    EndTime = a.EndTime,
                    Slot = a.Slot,
                    PendSpanTotal = a.PendSpanTotal,
                    PauseSpan = a.PauseSpan,
                    PauseSpanTotal = a.PauseSpanTotal,
                    CreatedById = a.CreatedById,
                    CreatedTime = a.CreatedTime
                }).ToList();

            return retVal;
        }

        [Route("active")]
        [HttpGet]
        public IEnumerable<Models.UserSession> GetActive()
        {
            // Differs from Get only in asking the service for active sessions.
            List<Models.UserSession> retVal =
                Service.UserSessionGetActive()
                .Select(a =>
                new Models.UserSession
                {
                    Id = a.Id,
                    UserId = a.UserId,
                    HostId = a.HostId,
                    State = a.State,
                    Span = a.Span,
                    BilledSpan = a.BilledSpan,
                    PendTime = a.PendTime,
                    PendSpan = a.PendSpan,
                    EndTime = a.EndTime,
                    Slot = a.Slot,
                    PendSpanTotal = a.PendSpanTotal,
                    PauseSpan = a.PauseSpan,
                    PauseSpanTotal = a.PauseSpanTotal,
                    CreatedById = a.CreatedById,
                    CreatedTime = a.CreatedTime
                }).ToList();

            return retVal;
        }


		[Route("activeinfo")]
		[HttpGet]
		public IEnumerable<UserSessionInfoExtended> GetActiveInfos()
		{
			// Returned as the service produced it, with no mapping or list copy made here.
			IEnumerable<UserSessionInfoExtended> retVal = Service.GetActiveSessionInfos();                


			return retVal;
		}
	}
}
