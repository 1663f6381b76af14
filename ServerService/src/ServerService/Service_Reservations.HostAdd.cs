/*
 * Attaches a host to an opened reservation: it confirms the host exists, rejects a missing or
 * non-opened reservation or an already linked host, inserts the link row and saves, then raises
 * the reservation-changed notification.
 */
using System;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Gizmo.DAL.Contexts;
using SharedLib;
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;

namespace ServerService;

public partial class Service
{
	public async Task ReservationHostAddAsync(int hostId, int entityId)
	{
		try
		{
			using (DefaultDbContext db = GetDbNonProxyContext())
			{
				bool hostExists = await db.Hosts.AnyAsync(host => host.Id == hostId);
				if (!hostExists)
				{
					throw new EntityNotFoundException(hostId,typeof(Host));
				}

				IQueryable<Reservation> dbReservation = db.Set<Reservation>().Where(reservation => reservation.Id == entityId).AsQueryable();
				// One query returns the status and whether this host is already linked, so the
				// duplicate check needs no second query; null means no reservation has that id.
				var result = await dbReservation.Select(reservation => new
				{
					reservation.Id,
					reservation.Status,
					reservation.UserId,
					IsHostPresent = reservation.Hosts.Any(host => host.HostId == hostId)
				}).FirstOrDefaultAsync();

				if (result == null)
				{
					throw new EntityNotFoundException(entityId, typeof(Reservation));
				}

				if (result.Status != ReservationStatus.Opened)
				{
					throw new HostReservationException(ReservationExceptionErrorCode.ReservationNotOpen);
				}

				if (result.IsHostPresent)
				{
					throw new HostReservationException(ReservationExceptionErrorCode.HostExistsInReservation);
				}
				var reservationHost = new ReservationHost { HostId = hostId, ReservationId = entityId };
				db.Set<ReservationHost>().Add(reservationHost);
				await db.SaveChangesAsync();
			}

			// Runs only after the save succeeds, so a failed save raises no notification.
			OnReservationChanged(entityId);
		}
		catch (HostReservationException)
		{
			throw;
		}
		catch (EntityNotFoundException)
		{
			throw;
		}
		catch (Exception ex)
		{
			// Only unexpected errors are traced; the two domain exceptions pass through untraced,
			// and every exception is rethrown.
			TraceException(ex);
			throw;
		}
	}
}
