/*
 * Confirms or ignores a pending reservation. Both public methods set the new status through
 * SetReservationStatusAsync, then log the action and fire the matching application event without
 * awaiting it. An exception from the status change stops both the log and the event.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Services;
using Gizmo.Web.Api.Models;
using System.Data;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace ServerService
{
    public partial class Service : IReservationService
    {
        #region Public Methods

        public async Task AprooveReservationAsync(int entityId, int? userUpdated)
        {
            await SetReservationStatusAsync(entityId, SharedLib.ReservationStatus.Confirmed, userUpdated);

            EventLoggerService.LogInfo("Reservation Aprooved by CallCenterUser", ActionTarget.AdminApp);

            if (this.appEvents.ReservationAprooved != null)
                _ = this.appEvents.ReservationAprooved.Invoke(entityId);
        }

        public async Task IgnoreReservationAsync(int entityId, int? userUpdated)
        {
            await SetReservationStatusAsync(entityId, SharedLib.ReservationStatus.Ignored, userUpdated);

            EventLoggerService.LogInfo("Reservation Ignored by CallCenterUser", ActionTarget.AdminApp);

            if (this.appEvents.ReservationIgnored != null)
                _ = this.appEvents.ReservationIgnored.Invoke(entityId);
        }

        #endregion

        #region Private Methods

        private async Task SetReservationStatusAsync(int entityId, SharedLib.ReservationStatus status, int? userUpdated)
        {
            using (var cx = GetDbNonProxyContext())
            {

                var set = cx.Set<Reservation>();
                var query = set.AsQueryable().Where(reservation => reservation.Id == entityId);

#pragma warning disable CS0618
                // The serializable transaction keeps the status check and the update together; if
                // any step throws, the transaction is disposed without Commit and nothing is kept.
                using (var dbTransaction = cx.Database.BeginTransaction(IsolationLevel.Serializable))
                {
                    // Projecting to a nullable status lets a missing reservation come back as null
                    // instead of the enum's default value.
                    var currentStatus = await query.Select(reservation => (SharedLib.ReservationStatus?)reservation.Status).FirstOrDefaultAsync();

                    if (currentStatus == null)
                        throw new EntityNotFoundException(entityId, typeof(Reservation));

                    // Only a reservation that is still NotConfirmed can change, so a second
                    // approve or ignore of the same reservation throws.
                    if (currentStatus != SharedLib.ReservationStatus.NotConfirmed)
                        throw new HostReservationException(ReservationExceptionErrorCode.InvalidState);

                    // A stub with only Id and Status is attached and just Status is marked
                    // modified, so the update writes that single column without loading the full
                    // row.
                    var entity = new Gizmo.DAL.Entities.Reservation
                    {
                        Id = entityId,
                        Status = status,
                    };

                    set.Attach(entity);
                    cx.Entry(entity).Property(e => e.Status).IsModified = true;

                    await cx.SaveChangesAsync();

                    dbTransaction.Commit();
                }
#pragma warning restore CS0618
            }
        }

        #endregion
    }
}
