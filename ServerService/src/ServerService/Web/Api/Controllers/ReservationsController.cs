using Gizmo.DAL.Entities;
using Gizmo.Server.Web.Api.Controllers;
using Microsoft.AspNetCore.Mvc;
using ServerService.Web.Api.Controllers.Models;
using SharedLib;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ServerService.Web.Api.Controllers
{
    /// <summary>
    /// Only API version 1.0 is mapped to this controller. Access goes through the secured base
    /// class, which also supplies the shared service instance.
    /// </summary>
    [ApiVersion("1.0")]
    public class ReservationsController : SecuredControllerWithServiceBase
    {
        public ReservationsController(Service service) : base(service)
        {
        }

        /// <summary>
        /// Gets the reservation status
        /// </summary>
        /// <param name="reservationId">Reservation identyfikator</param>
        /// <returns></returns>
        /// <response code="200">The reservation status</response>
        [Route("{reservationId}/status")]
        [HttpGet]
        public async Task<ActionResult<ReservationStatus>> StatusGetAsync(int reservationId)
        {
            var state = await Service.ReservationStatusGetAsync(reservationId);
            return state;
        }

        /// <summary>
        /// Sets the reservation status
        /// </summary>
        /// <param name="reservationId">Reservation identyfikator</param>
        /// <param name="status">Reservation status</param>
        /// <returns></returns>
        /// <response code="200">The reservation status has been set</response>
        [Route("{reservationId}/status/{status}")]
        [HttpPost]
        public async Task StatusSetAsync(int reservationId, ReservationStatus status)
        {
            // The status comes from the route segment and is bound to the ReservationStatus enum.
            await Service.ReservationStatusSetAsync(reservationId, status);
        }

        /// <summary>
        /// Adds user to reservation
        /// </summary>
        /// <param name="reservationId">Reservation identyfikator</param>
        /// <param name="userId">User identifier</param>
        /// <returns></returns>
        /// <response code="200">The user has been added to reservation</response>
        [Route("{reservationId}/users/{userId}")]
        [HttpPut]
        public async Task AddUserAsync(int reservationId, int userId)
        {
            await Service.ReservationUserAddAsync(userId, reservationId);
        }

        /// <summary>
        /// Removes user from reservation
        /// </summary>
        /// <param name="reservationId">Reservation identyfikator</param>
        /// <param name="userId">User identifier</param>
        /// <response code="200">User has been removed from reservation</response>
        [Route("{reservationId}/users/{userId}")]
        [HttpDelete]
        public async Task RemoveUserAsync(int reservationId, int userId)
        {
            await Service.ReservationUserRemoveAsync(userId, reservationId);
        }

        /// <summary>
        /// Adds host to reservation
        /// </summary>
        /// <param name="reservationId">Reservation identyfikator</param>
        /// <param name="hostId">Host identifier</param>
        /// <returns></returns>
        /// <response code="200">The host has been added to reservation</response>
        [Route("{reservationId}/hosts/{hostId}")]
        [HttpPut]
        public async Task AddHostAsync(int reservationId, int hostId)
        {
            await Service.ReservationHostAddAsync(hostId, reservationId);
        }

        /// <summary>
        /// Removes host from reservation
        /// </summary>
        /// <param name="reservationId">Reservation identyfikator</param>
        /// <param name="hostId">Host identifier</param>
        /// <response code="200">The host has been removed from reservation</response>
        [Route("{reservationId}/hosts/{hostId}")]
        [HttpDelete]
        public async Task RemoveHostAsync(int reservationId, int hostId)
        {
            await Service.ReservationHostRemoveAsync(hostId, reservationId);
        }

        /// <summary>
        /// Adds new reservation
        /// </summary>
        /// <param name="reservation">Reservation details to add</param>
        /// <returns>Reservation identifier</returns>
        /// <response code="200">A new reservation has been added</response>
        [HttpPut]
        public async Task<ActionResult<int>> AddAsync([FromQuery] ReservationAddParameters reservation)
        {
            // Parameters are bound from the query string, not the body. The entity is built here
            // and handed to the service whole.
            var entity = new Reservation
            {
                UserId = reservation.UserId,
                Date = reservation.Date,
                Duration = reservation.Duration,
                Note = reservation.Note,
                ContactEmail = reservation.ContactEmail,
                ContactPhone = reservation.ContactPhone
            };
            // A null Users list becomes an empty sequence, so a reservation may be added with no
            // extra users. UnionWith adds into the set, so entries the set treats as equal are
            // kept once.
            entity.Users.UnionWith(reservation.Users?.Select(user => new ReservationUser()
            {
                UserId = user.UserId
            }) ?? Enumerable.Empty<ReservationUser>());
            // A null Hosts list likewise adds no hosts. Each host keeps its preferred user
            // identifier as sent.
            entity.Hosts.UnionWith(reservation.Hosts?.Select(host => new ReservationHost
            {
                HostId = host.HostId,
                PreferedUserId = host.PreferedUserId
            }) ?? Enumerable.Empty<ReservationHost>());
            // The new identifier is read from the entity after the service call returns, so the
            // call must fill in Id before this method reads it.
            await Service.ReservationAddAsync(entity);
            return entity.Id;
        }

        /// <summary>
        /// Updsates exiostong reservation
        /// </summary>        
        /// <param name="reservation">Reservation details to update</param>        
        /// <response code="200">Reservation has been updated</response>
        [HttpPost]
        public async Task UpdateAsync([FromQuery] ReservationUpdateParameters reservation)
        {
            // Same mapping as AddAsync, plus the identifier of the reservation to update. The
            // users and hosts sent here are what the service receives, and an omitted list arrives
            // as an empty set.
            var entity = new Reservation
            {
                Id = reservation.Id,
                UserId = reservation.UserId,
                Date = reservation.Date,
                Duration = reservation.Duration,
                Note = reservation.Note,
                ContactEmail = reservation.ContactEmail,
                ContactPhone = reservation.ContactPhone
            };
            // A null Users list becomes an empty sequence instead of throwing.
            entity.Users.UnionWith(reservation.Users?.Select(user => new ReservationUser()
            {
                UserId = user.UserId
            }) ?? Enumerable.Empty<ReservationUser>());
            // A null Hosts list becomes an empty sequence instead of throwing.
            entity.Hosts.UnionWith(reservation.Hosts?.Select(host => new ReservationHost
            {
                HostId = host.HostId,
                PreferedUserId = host.PreferedUserId
            }) ?? Enumerable.Empty<ReservationHost>());
            // Nothing is returned, so the caller gets 200 with no body once the service call
            // completes.
            await Service.ReservationUpdateAsync(entity);
        }

        /// <summary>
        /// Gets the reservation info by identifier
        /// </summary>
        /// <param name="reservationId">Reservation identyfikator</param>
        /// <returns></returns> 
        /// <response code="200">The reservation info</response>
        [Route("{reservationId}")]
        [HttpGet]
        public async Task<ActionResult<ReservationInfo>> GetByIdAsync(int reservationId)
        {
            var info = await Service.ReservationInfoGetByIdAsync(reservationId);
            return info;
        }

        /// <summary>
        /// Gets reservations
        /// </summary>        
        /// <param name="filter">Filter criteria</param>
        /// <returns></returns>
        /// <response code="200">List of reservations</response>
        [HttpGet]
        public async Task<ActionResult<IEnumerable<ReservationInfo>>> GetAsync([FromQuery] ReservationFilter filter)
        {
            // The filter is bound from the query string and passed to the service unchanged.
            var sessions = await Service.ReservationInfoGetAsync(filter);
            return sessions;
        }
    }
}
