/*
 * Adds a user to an existing reservation by saving a ReservationUser link row, then announces the
 * change. The user must exist, the reservation must exist with status None, and the user must not
 * already be linked. Failed checks throw HostReservationException or EntityNotFoundException,
 * which pass to the caller without logging. Any other exception is traced, then rethrown.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;

namespace ServerService
{
	[Export(typeof(IGizmoService))]
	[Export(typeof(IHostService))]
	[Export(typeof(ILicenseManagmentService))]
	[Export(typeof(IConfigurableService))]
	[Export(typeof(IUserService))]
	[Export(typeof(IGizmoServiceLog))]
	[Export(typeof(IDBRepository))]
	[Export]
	[Export(typeof(IGizmoDbContextProvider))]
	[Export(typeof(IGizmoDbContextProviderConcrete))]
	public partial class Service :
		IApplicationExecutablesRepository,
		IProductsRepository,
		IHostedService,
		IGizmoService,
		IHostService,
		IGizmoServiceLog,
		ILicenseManagmentService,
		IConfigurableService,
		IUserService,
		IGizmoDbContextProvider,
		IReportsService,
		IBackupService,
		ISettingsService,
		IDBRepository,
		IGizmoDbContextProviderConcrete,
		IEventSource,
		IClientEventMessageProcessorService,
		IDatabaseLogService,
		IDatabaseTransactionsService
	{
		public async Task ReservationUserAddAsync(int userId, int entityId)
		{
			try
			{
				using (var dbContext = GetDbNonProxyContext())
				{
					if (!await dbContext.UsersMember.AnyAsync(user => user.Id == userId))
						throw new EntityNotFoundException(userId, typeof(UserMember));

					var reservationsDbSet = dbContext.Set<Reservation>();
					var usersDbSet = dbContext.Set<ReservationUser>();
					// One query returns only the fields the checks need, plus whether this user is
					// already linked. For example, if reservation 5 has users 3 and 7, adding user
					// 7 gives IsUserPresent = true.
					var reservationInfo = await reservationsDbSet
						.AsQueryable()
						.Where(reservation => reservation.Id == entityId)
						.Select(reservation => new
						{
							reservation.Id,
							reservation.Status,
							reservation.UserId,
							IsUserPresent = reservation.Users.Any(user => user.UserId == userId)
						})
						.FirstOrDefaultAsync();

					if (reservationInfo is null)
						throw new EntityNotFoundException(entityId, typeof(Reservation));

					// Only reservations in status None accept new users.
					if (reservationInfo.Status != SharedLib.ReservationStatus.None)
						throw new HostReservationException(ReservationExceptionErrorCode.InvalidStatus);

					// A second link for the same user is rejected here, so at most one row per
					// user and reservation is created.
					if (reservationInfo.IsUserPresent)
						throw new HostReservationException(ReservationExceptionErrorCode.UserAlreadyAdded);

					var addUserEntity = new ReservationUser { UserId = userId, ReservationId = entityId };
					usersDbSet.Add(addUserEntity);

					await dbContext.SaveChangesAsync();
				}

				// This runs outside the using block, so it happens only after a successful save.
				// If any check throws, it is skipped.
				OnReservationChanged(entityId);
			}
			catch (HostReservationException)
			{
				//Обработанная ошибка, не логируем, но пробрасываем для того, чтобы пришел ответ клиенту
				throw;
			}
			catch (EntityNotFoundException)
			{
				//Обработанная ошибка, не логируем, но пробрасываем для того, чтобы пришел ответ клиенту
				throw;
			}
			catch (Exception ex)
			{
				// Unexpected failures, such as database errors, are logged. The bare throw then
				// rethrows them with their stack trace kept.
				TraceException(ex);
				throw;
			}
		}
	}
}
