/*
 * Removes one host's link to a reservation after checking that the host and reservation exist,
 * that the reservation is active and that the host is linked to it. Each failed check throws its
 * own exception. Once the link row is deleted and saved, the reservation change is reported.
 * Unexpected errors are traced before being rethrown.
 */
using System;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace ServerService
{
    public partial class Service
    {
        /// <summary>
        /// Removes a host from an active reservation.
        /// </summary>
        /// <param name="hostId"></param>
        /// <param name="entityId"></param>
        internal async System.Threading.Tasks.Task ReservationHostRemoveAsync(int hostId, int entityId)
        {
            try
            {
                using (var db = GetDbNonProxyContext())
                {
                    // The host is checked first, so an unknown host is reported as not found even
                    // when the reservation id is also invalid.
                    if (!await db.Hosts.AnyAsync(h => h.Id == hostId))
                        throw new Gizmo.DAL.EntityNotFoundException(hostId, typeof(Gizmo.DAL.Entities.Host));

                    var reservations = db.Set<Gizmo.DAL.Entities.Reservation>();

                    // Status and host membership come from one projected query, so neither the
                    // reservation nor its hosts are loaded or tracked.
                    var result = await reservations.AsQueryable().Where(reservation => reservation.Id == entityId).Select(reservation => new
                    {
                        reservation.Id,
                        reservation.Status,
                        reservation.UserId,
                        IsHostPresent = reservation.Hosts.Any(host => host.HostId == hostId)
                    }).FirstOrDefaultAsync();

                    if (result == null)
                        throw new Gizmo.DAL.EntityNotFoundException(entityId, typeof(Gizmo.DAL.Entities.Reservation));

                    // A reservation in any status other than Active cannot have hosts removed.
                    if (result.Status != SharedLib.ReservationStatus.Active)
                    {
                        throw new Gizmo.Server.Exceptions.HostReservationException(Gizmo.Server.Exceptions.ReservationExceptionErrorCode.ReservationStatusNotMatch);
                    }

                    if (!result.IsHostPresent)
                    {
                        throw new Gizmo.Server.Exceptions.HostReservationException(Gizmo.Server.Exceptions.ReservationExceptionErrorCode.HostNotPresent);
                    }

                    // The link row is keyed by its own Id, so it is found by host and reservation first;
                    // the checks above guarantee that the row exists.
                    var deletedReservation = await db.Set<Gizmo.DAL.Entities.ReservationHost>().FirstAsync(host => host.HostId == hostId && host.ReservationId == entityId);

                    // Only the link row is deleted; the host and reservation rows stay.
                    db.Entry(deletedReservation).State = Microsoft.EntityFrameworkCore.EntityState.Deleted;

                    await db.SaveChangesAsync();
                }

                // This is reached only after SaveChangesAsync succeeds, so a failed save is never
                // reported as a change.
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
                // Only unexpected errors, such as database failures, are traced; rule failures
                // above skip tracing.
                TraceException(ex);
                throw;
            }
        }
    }
}
