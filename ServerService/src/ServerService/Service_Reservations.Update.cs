/*
 * Updates a stored reservation's schedule and contact fields, brings its user and host rows in
 * line with the caller's lists, and then raises a change notification. It rejects an empty or
 * negative time window, a missing reservation, and a reservation whose status is not New. It
 * attaches the caller's entity with Pin and Status left unchanged, deletes stored child rows that
 * are missing from the incoming lists, and inserts incoming rows whose ids match no stored row. A
 * host also booked by another New reservation whose window overlaps causes a rejection. All
 * changes go through one context and one save.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Services.Repositories;
using SharedLib;
using System;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;

namespace ServerService
{
    public partial class Service
    {
        public async Task ReservationUpdateAsync(Reservation entity)
        {
            ThrowIfEntityNull(entity);

            var effectiveStart = entity.Date;
            // A null Duration counts as zero minutes, so a Date of 10:00 with no Duration gives an
            // end of 10:00, and the check below rejects it.
            var effectiveEnd = effectiveStart.Value.AddMinutes(entity.Duration ?? 0);
            // Rejects zero or negative lengths: 10:00 with a Duration of -30 gives an end of 9:30,
            // which is earlier than the start.
            if (effectiveStart >= effectiveEnd)
                throw new HostReservationException(ReservationExceptionErrorCode.InvalidDateRange);

            try
            {
                using (var context = this.GetDbNonProxyContext())
                {

                    // find reservation entry

                    var dbreservation = await context.Reservations.Where(reservation => reservation.Id == entity.Id).Select(reservation => new
                    {
                        Status = reservation.Status,
                        CurrentUsers = reservation.Users.Select(user => new { Id = user.Id, UserId = user.UserId }).ToList(),
                        CurrentHosts = reservation.Hosts.Select(host => new { Id = host.Id, HostId = host.HostId }).ToList()
                    }).FirstOrDefaultAsync();

                    if (dbreservation == null)
                        throw new EntityNotFoundException(entity.Id, typeof(Gizmo.DAL.Entities.Reservation));
                    // Only reservations that are still New can be edited, so started or finished
                    // ones keep their stored data.
                    if (dbreservation.Status != ReservationStatus.New)
                        throw new HostReservationException(ReservationExceptionErrorCode.AlreadyStarted);

                    // Copies are taken before the collections are cleared, so that Attach below
                    // attaches only the reservation itself, and each child row can then be given
                    // its own explicit state.
                    var initialUsers = entity.Users.ToList();
                    var initialHosts = entity.Hosts.ToList();

                    // ... detach all
                    entity.Users.Clear();
                    entity.Hosts.Clear();

                    // ... attach reservation

                    context.Reservations.Attach(entity);
                    // Pin and Status keep their stored values, while the listed scalar fields are
                    // written as sent.
                    context.Entry(entity).Property(e => e.Pin).IsModified = false;
                    context.Entry(entity).Property(e => e.Status).IsModified = false;
                    context.Entry(entity).Property(e => e.UserId).IsModified = true;
                    context.Entry(entity).Property(e => e.Date).IsModified = true;
                    context.Entry(entity).Property(e => e.Duration).IsModified = true;
                    context.Entry(entity).Property(e => e.ContactPhone).IsModified = true;
                    context.Entry(entity).Property(e => e.ContactEmail).IsModified = true;
                    context.Entry(entity).Property(e => e.Note).IsModified = true;

                    // ... drop not existing users

                    foreach (var currentUser in dbreservation.CurrentUsers)
                    {
                        if (!initialUsers.Any(newuser => newuser.Id == currentUser.Id))
                        {
                            // A stub carrying only the Id is enough to delete the stored row
                            // without loading it.
                            var olduser = new ReservationUser { Id = currentUser.Id };
                            context.ReservationUsers.Attach(olduser);
                            context.Entry(olduser).State = EntityState.Deleted;
                        }
                    }

                    // ... add new users

                    foreach (var newUser in initialUsers)
                    {
                        await context.DemandFindAsync<UserMember>(newUser.UserId);
                        // Sets the foreign key so that an inserted row belongs to this reservation
                        // whatever the caller sent.
                        newUser.ReservationId = entity.Id;
                        var currentUser = dbreservation.CurrentUsers.Where(user => user.Id == newUser.Id).FirstOrDefault();
                        // Incoming users whose Id matches a stored row are left untracked and
                        // unchanged; only unmatched ones, such as a new row with Id 0, are
                        // inserted.
                        if (currentUser == null)
                        {
                            // add new user
                            context.Entry(newUser).State = EntityState.Added;
                        }
                    }

                    // ... drop not existing hosts

                    foreach (var currentHost in dbreservation.CurrentHosts)
                    {
                        if (!initialHosts.Any(newhost => newhost.Id == currentHost.Id))
                        {
                            var oldhost = new ReservationHost { Id = currentHost.Id };
                            context.ReservationHosts.Attach(oldhost);
                            context.Entry(oldhost).State = EntityState.Deleted;
                        }
                    }

                    // ... add new hosts

                    foreach (var newHost in initialHosts)
                    {
                        await context.DemandFindAsync<Host>(newHost.HostId);
                        newHost.ReservationId = entity.Id;
                        // The windows overlap when each starts before the other ends, so touching
                        // windows pass: 10:00–11:00 against 11:00–12:00 gives 11:00 > 11:00, which
                        // is false. Every incoming host is checked, including hosts that were
                        // already on this reservation.
                        if (await context.Reservations
                            .Where(reservation => reservation.Id != entity.Id)
                            .Where(reservation => (int)reservation.Status == (int)ReservationStatus.New)
                            .Where(reservation => reservation.Hosts.Any(host => host.HostId == newHost.HostId))
                            .Where(reservation =>
                                effectiveStart < reservation.Date.Value.AddMinutes(reservation.Duration.Value) &&
                                effectiveEnd > reservation.Date).AnyAsync())
                        {
                            // Throwing here discards every pending delete and insert, because
                            // nothing has been saved yet.
                            throw new HostReservationException(ReservationExceptionErrorCode.HostAlreadyUsed);
                        }
                        var currentHost = dbreservation.CurrentHosts.Where(host => host.Id == newHost.Id).FirstOrDefault();
                        if (currentHost == null)
                        {
                            context.Entry(newHost).State = EntityState.Added;
                        }
                    }

                    // WORKAROUND: when SaveChanges called in context managed by DbContextProvider
                    // its not persisted until mysql returns some error with retry request
                    context.ChangeTracker.DetectChanges();
                    // One save commits the reservation fields, the deletions and the insertions
                    // together.
                    await context.SaveChangesAsync();
                }
            }
            catch (EntityNotFoundException)
            {
                // A not-found error is rethrown without being traced.
                throw;
            }
            catch (Exception exception)
            {
                // Any other failure is traced and then rethrown with its original stack.
                this.TraceException(exception);
                throw;
            }

            // Reached only after a successful save, so listeners are never told about a rejected
            // update.
            OnReservationChanged(entity.Id);
        }
    }
}
