#nullable enable
using System;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Microsoft.Extensions.Hosting;
using SharedLib;

namespace ServerService;

public partial class Service : IHostedService
{
    /// <summary>
    /// Removes a user from a reservation.
    /// </summary>
    public async Task ReservationUserRemoveAsync(int userId, int entityId)
    {
        try
        {
            using (var dbContext = GetDbNonProxyContext())
            {
                // check if user exists
                if (!await dbContext.UsersMember.AnyAsync(user => user.Id == userId))
                    throw new EntityNotFoundException(userId, typeof(UserMember));

                // Set<T>() returns the same tracked sets the context uses, so the row found below is
                // deleted through this context.
                var reservations = dbContext.Set<Reservation>();
                var reservationUsers = dbContext.Set<ReservationUser>();

                // get the reservation and check if the user is on it
                var reservation = await reservations
                    .Where(reservation => reservation.Id == entityId)
                    .AsQueryable()
                    .Select(reservation => new
                    {
                        reservation.Id,
                        reservation.Status,
                        reservation.UserId,
                        // check if any user of the reservation corresponds to the user in the criteria
                        IsUserPresent = reservation.Users.Any(user => user.UserId == userId)
                    })
                    .FirstOrDefaultAsync();

                // check if the reservation exists
                if (reservation == null)
                    throw new EntityNotFoundException(entityId, typeof(Reservation));

                // check if the reservation can be edited
                if (reservation.Status != ReservationStatus.Pending)
                    throw new HostReservationException(ReservationExceptionErrorCode.ReservationIsClosed);

                // checks if a user is present in the reservation
                if (!reservation.IsUserPresent)
                    throw new HostReservationException(ReservationExceptionErrorCode.UserIsNotOnReservation);

                // remove the user from the reservation
                // The link row is keyed by its own Id, so it is found by user and reservation first.
                ReservationUser reservationUser = await reservationUsers.FirstAsync(user => user.UserId == userId && user.ReservationId == entityId);
                dbContext.Entry(reservationUser).State = EntityState.Deleted;
                // save changes to database
                await dbContext.SaveChangesAsync();
            }

            // Raised only after the context is disposed and the save succeeded, so listeners never
            // see a change that was not stored.
            OnReservationChanged(entityId);
        }
        catch (HostReservationException)
        {
            // Reservation and not-found errors are expected outcomes and go back to the caller
            // without tracing.
            throw;
        }
        catch (EntityNotFoundException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, including a failed save, is traced and then rethrown unchanged.
            TraceException(ex);
            throw;
        }
    }
}
