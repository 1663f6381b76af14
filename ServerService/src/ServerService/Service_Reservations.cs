/*
 * Reads and changes reservations on the partial Service class: it gets and sets reservation
 * status, lists reservations by filter, and finds the next pending reservation for a host. Each
 * method opens its own context from GetDbNonProxyContext and disposes it before returning. Status
 * writes run a load-modify-save inside DefaultDbContext.RetryBeforeThrow and then call
 * OnReservationChanged, which reloads the reservation's user and host ids and raises a change
 * notification. ReservationInfoGetAsync and ReservationInfoGetEx build the same query and
 * projection but apply the Start/End window differently, and the synchronous status setter mirrors
 * the async one.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Services.Repositories;
using SharedLib;
using SharedLib.Configuration;
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using IntegrationLib;
using SharedLib.Dispatcher;


namespace ServerService
{
    partial class Service
    {
        public async Task ReservationStatusSetAsync(int entityId, ReservationStatus status)
        {
            try
            {
                // The whole unit of work, from creating the context through saving, sits inside
                // the retried delegate, so each attempt starts from a fresh context rather than
                // reusing tracked state from a failed attempt.
                await DefaultDbContext.RetryBeforeThrow(async () =>
                {
                    using (DefaultDbContext cx = GetDbNonProxyContext())
                    {
                        Reservation reservation = await cx.DemandFindAsync<Reservation>(entityId);
                        reservation.Status = status;

                        await cx.SaveChangesAsync();
                    }
                }, MOBILE_PHONE_LENGTH, 100, 1000);

                // Runs only after the retried save has completed without throwing, so listeners
                // are never notified of a status that was not stored.
                OnReservationChanged(entityId);
            }
            catch (Gizmo.Server.Exceptions.HostReservationException)
            {
                // These two exception types are rethrown without tracing. They must stay ahead of
                // the general catch, which traces every other exception before rethrowing it.
                throw;
            }
            catch (Gizmo.DAL.EntityNotFoundException)
            {
                throw;
            }
            catch (Exception ex)
            {
                TraceException(ex, nameof(ReservationStatusSetAsync));

                throw;
            }
        }
        public async Task<ReservationStatus> ReservationStatusGetAsync(int entityId)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                // Projecting to a nullable status lets a missing row come back as null. A stored
                // status whose underlying value is 0 still has a value, so it is not mistaken for
                // a missing reservation.
                ReservationStatus? result = await cx.Reservations.Where(reservation => reservation.Id == entityId).Select(reservation=>(ReservationStatus?)reservation.Status).FirstOrDefaultAsync();
                if (result.HasValue==false)
                    throw new Gizmo.DAL.EntityNotFoundException(entityId, typeof(Reservation));
                return result.GetValueOrDefault();
            }
        }
        public async Task<ReservationInfo> ReservationInfoGetByIdAsync(int entityId)
        {
            // Reuses the filtered listing with only Id set, so at most one row can match. An empty
            // result is turned into EntityNotFoundException here.
            var result = (await ReservationInfoGetAsync(new ReservationFilter() { Id = entityId })).SingleOrDefault();
            if (result == null)
                throw new Gizmo.DAL.EntityNotFoundException(entityId, typeof(Reservation));
            return result;
        }
        public async Task<List<ReservationInfo>> ReservationInfoGetAsync(ReservationFilter filter)
        {
            if (filter == null)
                throw new ArgumentNullException(nameof(filter));

            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                IQueryable<Reservation> baseQuery = cx.Reservations.AsQueryable();
                if (filter.Id.HasValue)
                {
                    // The found entity is discarded; the lookup is made only for its own checking
                    // before the Id filter is added.
                    await cx.DemandFindAsync<Reservation>(filter.Id.Value);
                    baseQuery = baseQuery.Where(reservation => reservation.Id == filter.Id);
                }

                if (filter.Start.HasValue)
                {
                    // Start and End together keep only reservations that lie entirely inside the
                    // window. For example, Date 18:00 with Duration 90 ends at 19:30, so it passes
                    // Start 18:00 and End 20:00 but fails End 19:00.
                    baseQuery = baseQuery.Where(reservation => reservation.Date >= filter.Start);
                }

                if (filter.End.HasValue)
                {
                    // The end time is computed in the query as Date plus Duration minutes, with
                    // both columns accessed through Value.
                    baseQuery = baseQuery.Where(reservation => reservation.Date.Value.AddMinutes(reservation.Duration.Value) <= filter.End);
                }

                if (filter.UserId.HasValue)
                {
                    await cx.DemandFindAsync<UserMember>(filter.UserId.Value);
                    // A reservation matches if the user is its owner through UserId or appears in
                    // its Users collection.
                    baseQuery = baseQuery.Where(reservation => reservation.UserId == filter.UserId
                        || reservation.Users.Any(user => user.UserId == filter.UserId));
                }


                // Both sides are cast to int so that the comparison works on the stored numeric
                // value.
                if (filter.Status != null)
                    baseQuery = baseQuery.Where(reservation => (int)reservation.Status == (int)filter.Status);

                // An order by Id is applied only when Skip is given. With Take alone, the rows
                // taken follow whatever order the database returns.
                if (filter.Skip.HasValue)
                    baseQuery = baseQuery.OrderBy(reservation => reservation.Id).Skip(filter.Skip.Value);
                if (filter.Take.HasValue)
                    baseQuery = baseQuery.Take(filter.Take.Value);


                // Users and Hosts are projected into child lists inside the same query, so each
                // ReservationInfo carries only ids and PreferedUserId, not entities.
                var query = baseQuery.Select(reservation => new ReservationInfo()
                {
                    Id = reservation.Id,
                    UserId = reservation.UserId,
                    ContactPhone = reservation.ContactPhone,
                    ContactEmail = reservation.ContactEmail,
                    Note = reservation.Note,
                    Duration = reservation.Duration,
                    Date = reservation.Date,
                    Pin = reservation.Pin,
                    Status = (ReservationStatus)reservation.Status,
                    Users = reservation.Users.Select(user => new ReservationUserInfo() { UserId = user.UserId }).ToList(),
                    Hosts = reservation.Hosts.Select(host => new ReservationHostInfo() { HostId = host.HostId, PreferedUserId = host.PreferedUserId }).ToList(),
                });

                var result = await query.ToListAsync();
                return result;
            }
        }
        public async Task<ClientReservationData> ClientReservationDataGetAsync(int hostId)
        {
            // The current time is read once before querying, so every row is compared against the
            // same instant.
            DateTime currentTime = InternalDate.Now;
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                bool isHostValid = await cx.Hosts.Where(host => host.Id == hostId).AnyAsync();
                if (isHostValid == false)
                    throw new Gizmo.DAL.EntityNotFoundException(hostId, typeof(Host));

                // When any part of the configuration chain is null, a new ReservationConfig
                // supplies the login block and unblock settings instead.
                var config = Configuration?.Global?.Reservation ?? new ReservationConfig();
                
                // Picks the earliest pending reservation booked on this host that has not yet
                // ended. A reservation at 18:00 lasting 90 minutes still qualifies at 19:00 while
                // in progress, and drops out at 19:30.
                var result = await cx.Reservations
                   .OrderBy(reservation => reservation.Date)
                   .Where(reservation => (int)reservation.Status == (int)ReservationStatus.Pending)
                   .Where(reservation => reservation.Hosts.Any(host => host.HostId == hostId))
                   .Where(reservation => reservation.Date.Value.AddMinutes(reservation.Duration.Value) > currentTime)
                   .Select(reservation => new ClientReservationData()
                   {
                       NextReservationId = reservation.Id,
                       NextReservationTime = reservation.Date,
                       EnableLoginBlock = config.EnableLoginBlock,
                       LoginBlockTime = config.LoginBlockTime,
                       EnableLoginUnblock = config.EnableLoginUnblock,
                       LoginUnblockTime = config.LoginUnblockTime
                   })
                   .FirstOrDefaultAsync();
                // Null when the host has no pending reservation that is still running or still to
                // come. A missing host throws before this point.
                return result;
            }
        }
        /// <summary>
        /// Synchronous listing with the same filters and projection as ReservationInfoGetAsync
        /// except for the time window.
        /// </summary>
        public List<ReservationInfo> ReservationInfoGetEx(ReservationFilter filter)
        {
            if (filter == null)
                throw new ArgumentNullException(nameof(filter));

            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                IQueryable<Reservation> baseQuery = cx.Reservations.AsQueryable();
                if (filter.Id.HasValue)
                {
                    cx.DemandFind<Reservation>(filter.Id.Value);
                    baseQuery = baseQuery.Where(reservation => reservation.Id == filter.Id);
                }

                if (filter.Start.HasValue)
                {
                    // Unlike the async listing, Start and End here select reservations that
                    // overlap the window. For example, 18:00 lasting 90 minutes (ending 19:30)
                    // matches Start 19:00 and End 21:00, because it ends after 19:00 and starts
                    // before 21:00.
                    baseQuery = baseQuery.Where(reservation => reservation.Date.Value.AddMinutes(reservation.Duration.Value) >= filter.Start);
                }

                if (filter.End.HasValue)
                {
                    // The comparison is strict, so a reservation starting exactly at End is
                    // excluded.
                    baseQuery = baseQuery.Where(reservation => reservation.Date < filter.End);
                }

                if (filter.UserId.HasValue)
                {
                    cx.DemandFind<UserMember>(filter.UserId.Value);
                    baseQuery = baseQuery.Where(reservation => reservation.UserId == filter.UserId
                        || reservation.Users.Any(user => user.UserId == filter.UserId));
                }

                if (filter.Status != null)
                    baseQuery = baseQuery.Where(reservation => (int)reservation.Status == (int)filter.Status);

                if (filter.Skip.HasValue)
                    baseQuery = baseQuery.OrderBy(reservation => reservation.Id).Skip(filter.Skip.Value);
                if (filter.Take.HasValue)
                    baseQuery = baseQuery.Take(filter.Take.Value);


                var query = baseQuery.Select(reservation => new ReservationInfo()
                {
                    Id = reservation.Id,
                    UserId = reservation.UserId,
                    ContactPhone = reservation.ContactPhone,
                    ContactEmail = reservation.ContactEmail,
                    Note = reservation.Note,
                    Duration = reservation.Duration,
                    Date = reservation.Date,
                    Pin = reservation.Pin,
                    Status = (ReservationStatus)reservation.Status,
                    Users = reservation.Users.Select(user => new ReservationUserInfo() { UserId = user.UserId }).ToList(),
                    Hosts = reservation.Hosts.Select(host => new ReservationHostInfo() { HostId = host.HostId, PreferedUserId = host.PreferedUserId }).ToList(),
                });

                var result = query.ToList();
                return result;
            }
        }

        /// <summary>
        /// Blocking counterpart of ReservationStatusSetAsync, with the same retry settings,
        /// notification and exception handling.
        /// </summary>
        public void ReservationStatusSet(int entityId, ReservationStatus status)
        {
            try
            {
                DefaultDbContext.RetryBeforeThrow(() =>
                {
                    using (DefaultDbContext cx = GetDbNonProxyContext())
                    {
                        Reservation reservation = cx.DemandFind<Reservation>(entityId);
                        reservation.Status = status;

                        cx.SaveChanges();
                    }
                }, MOBILE_PHONE_LENGTH, 100, 1000);

                OnReservationChanged(entityId);

            }
            catch (Gizmo.Server.Exceptions.HostReservationException)
            {
                throw;
            }
            catch (Gizmo.DAL.EntityNotFoundException)
            {
                throw;
            }
            catch (Exception ex)
            {
                TraceException(ex, nameof(ReservationStatusSet));

                throw;
            }
        }

        /// <summary>
        /// Builds the change event from the reservation's current user and host ids. Any failure
        /// while loading them is traced and swallowed, so the status change that already happened
        /// is not reported as failed.
        /// </summary>
        private void OnReservationChanged(int reservationId)
        {
            ReservationEventArgs e = null;

            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                try
                {
                    // Single throws if the reservation no longer exists. That exception reaches
                    // the catch below, and no event is raised.
                    var query = cx.Reservations.Where(reservation => reservation.Id == reservationId).Select(reservation => new
                    {
                        Users = reservation.Users.Select(user => user.UserId),
                        Hosts = reservation.Hosts.Select(host => host.HostId)
                    }).Single();

                    e = new ReservationEventArgs(reservationId, query.Users, query.Hosts);
                }
                catch (Exception ex)
                {
                    TraceException(ex, nameof(OnReservationChanged));
                }
            }

            // Raising happens after the context is disposed and only when loading succeeded.
            if (e != null)
                RaiseReservationChange(e);
        }

        /// <summary>
        /// Opens a context and passes it to the overload that does the actual check, disposing the
        /// context once that overload returns.
        /// </summary>
        private ReservationPassResult ReservationPass(int hostId, int userId, string pin)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                return ReservationPass(hostId, userId, pin, cx);
            }
        }


    }
}
