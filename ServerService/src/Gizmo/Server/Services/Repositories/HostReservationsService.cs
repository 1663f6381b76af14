/*
 * Looks up a host's next booked reservation that has not yet ended. It first confirms the host
 * exists, then asks the database for the earliest matching reservation and projects it straight
 * into the result model.
 */
using SharedLib;
using Microsoft.EntityFrameworkCore;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Gizmo.Server.Services.Repositories
{
    [Register(typeof(IHostReservationsService))]
    public sealed class HostReservationsService : IHostReservationsService
    {
        private readonly IGizmoDbContextProviderConcrete _dbContextProvider;
        private readonly IDatabaseLogService _databaseLog;
        private readonly ILogger _logger;

        public HostReservationsService(IGizmoDbContextProviderConcrete dbContextProvider,
            IDatabaseLogService databaseLogService,
            ILogger<HostReservationsService> logger)
        {
            _dbContextProvider = dbContextProvider;
            _databaseLog = databaseLogService;
            _logger = logger;
        }

        private ILogger Logger => _logger;

        public async Task<NextHostReservationModel> GetNextHostReservationAsync(int hostId,
            CancellationToken ct = default)
        {
            var currentTime = SharedLib.InternalDate.Now;
            
            // The context is disposed when the method returns, so both queries must finish before
            // then.
            using var cx = _dbContextProvider.GetDbNonProxyContext();

            // A missing host raises an error rather than an empty result, so callers can tell an
            // unknown host from a host with nothing booked.
            var hostExists = await cx.Hosts.Where(host => host.Id == hostId).AnyAsync();
            if (!hostExists)
            {
                throw new EntityNotFoundException(hostId, typeof(HostModel));
            }
            
            // A reservation qualifies while its end time, Date plus Duration minutes, is still
            // after now, so one already in progress is returned. For example, Date 10:00 with
            // Duration 90 ends at 11:30, so at 11:00 it is still returned. Ordering by Date makes
            // FirstOrDefault pick the earliest.
            var nextReservation = await cx.Reservations
                .OrderBy(reservation => reservation.Date)
                .Where(reservation => reservation.Status == ReservationStatus.Booked &&
                                      reservation.Hosts.Any(host => host.HostId == hostId) &&
                                      reservation.Date.Value.AddMinutes(reservation.Duration.Value) >
                                      currentTime)
                .Select(reservation => new NextHostReservationModel
                {
                    NextReservationId = reservation.Id,
                    NextReservationTime = reservation.Date,
                    NextReservationDuration = reservation.Duration
                })
                .FirstOrDefaultAsync();
            // With no match, an empty model is returned instead of null.
            return nextReservation ?? new();
        }
    }
}
