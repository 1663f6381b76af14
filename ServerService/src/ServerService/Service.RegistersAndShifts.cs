/*
 * Covers cached balance lookup, merging a guest account into one shared joined guest, and register
 * and shift handling for the Service class. A balance is looked up in a global cache or a
 * per-host-group cache before falling back to a query. GuestJoin clears the guest's reservation
 * and saves it, then turns off automatic change detection and moves the guest's orders, invoices,
 * payments, sessions, usage and transactions to the id from GetJointGuestId, which finds or
 * creates the joined guest. Register and shift methods each open and dispose their own non-proxy
 * context. Shift start and end run async core methods synchronously, and ShiftLock flags a shift
 * as ending inside a serializable transaction.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore.Storage;
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Web.Api.Models;
using Gizmo.DAL.Contexts;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Data;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using System.Transactions;
using System.Data.Common;
using static Gizmo.DAL.Entities.Invoice;
using Gizmo.Server.Exceptions;
using Microsoft.Extensions.FileProviders;
using SystemIOFile = System.IO.File;
using Path = System.IO.Path;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.SignalR.Protocol;
using static Gizmo.DAL.Entities.ProductOrder;
using Exception = System.Exception;
using Gizmo.Server.Services.Repositories;
using SRepositories = Gizmo.Server.Services.Repositories;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, Microsoft.Extensions.Hosting.IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, SRepositories.IDatabaseLogService, SRepositories.IDatabaseTransactionsService
    {
        /// <summary>
        /// Returns one user's balance. With no host group it reads the global cache; with a group
        /// it reads that group's inner cache. On a miss it queries UserBalanceGet. Nothing here
        /// writes the queried value back to either cache.
        /// </summary>
        private UserBalance UserBalanceCachedGet(int userId, int? hostGroupId, DefaultDbContext cx)
        {
            UserBalance entry = null;
            if (!hostGroupId.HasValue)
            {
                if (!GLOBAL_USER_BALANCE_CACHE.TryGetValue(userId, out entry))
                {
                    entry = null;
                }
            }
            else
            {
                // GetOrAdd creates an empty inner dictionary the first time a host group is seen,
                // so the lookup below always has a dictionary. For a new group it simply misses.
                var grouppedCache = GROUPPED_USER_BALANCE_CACHE.GetOrAdd(hostGroupId.Value, (int i) =>
                {
                    return new ConcurrentDictionary<int, UserBalance>();
                });

                if (!grouppedCache.TryGetValue(userId, out entry))
                {
                    entry = null;
                }
            }

            // If not in cache, get user.
            if (entry == null)
            {
                // Single throws unless UserBalanceGet returns exactly one entry for this user and
                // host group.
                entry = UserBalanceGet(userId, hostGroupId, cx).Values.
                                                                          Single();
            }

            return entry;
        }

        /// <summary>
        /// Moves a guest's records onto the shared joined guest and returns that guest's id. The
        /// out parameter is the source guest, left detached. A guest already flagged IsJoined is
        /// rejected, so the joined guest cannot be merged into itself.
        /// </summary>
        private int GuestJoin(int sourceUserId, DefaultDbContext cx, out UserGuest sourceUser)
        {
            ThrowIfContextIsNull(cx);

            sourceUser = cx.DemandFind<UserGuest>(sourceUserId);

            // Check if user is joined
            if (sourceUser.IsJoined)
            {
                throw new System.ArgumentException("IsJoined");
            }

            // The reservation reset and enabling are saved in a first round trip, before any
            // records are reassigned.
            sourceUser.IsReserved = false;
            sourceUser.ReservedHostId = null;
            sourceUser.ReservedSlot = null;

            // Enable it
            sourceUser.IsDisabled = false;

            // Only these four properties are flagged, so this save writes just the reservation and
            // enabled columns.
            cx.Entry(sourceUser).Property(x => x.IsReserved).IsModified = true;
            cx.Entry(sourceUser).Property(x => x.ReservedHostId).IsModified = true;
            cx.Entry(sourceUser).Property(x => x.ReservedSlot).IsModified = true;
            cx.Entry(sourceUser).Property(x => x.IsDisabled).IsModified = true;
            cx.SaveChanges();
            // Detaching the guest keeps it out of the tracked set for the bulk pass below, which
            // runs with automatic change detection off.
            cx.Entry(sourceUser).State = Microsoft.EntityFrameworkCore.EntityState.Detached;

            // Bypass EF problems
            var isEventsCached = cx.IsEventsCached;
            // The current settings are captured here and put back once the bulk save is done.
            var autoDetectChangesEnabled = cx.ChangeTracker.AutoDetectChangesEnabled;
            // With automatic detection off, the many property assignments below are not rescanned
            // on each query. One explicit DetectChanges call before the save collects them all.
            cx.ChangeTracker.AutoDetectChangesEnabled = false;
            // The event-caching flag stays set for the whole bulk change, and the event cache is
            // cleared after the save.
            cx.IsEventsCached = true;

            // The joined guest is resolved before reassignment. If it does not exist yet, this
            // call inserts and saves it first.
            int joinedGuestId = GetJointGuestId(cx);

            // Reassing to the joint
            var orders = cx.Orders.Where(user => user.UserId == sourceUserId).
                                   ToList();

            // Each loaded order is tracked, so changing UserId only marks it modified; nothing is
            // written until the save below.
            orders.ForEach(order => order.UserId = joinedGuestId);

            var ols = cx.OrderLines.Where(orderLine => orderLine.UserId == sourceUserId).
                                    ToList();

            ols.ForEach(orderLine => orderLine.UserId = joinedGuestId);

            var invoices = cx.Invoices.Where(invoice => invoice.UserId == sourceUserId).
                                       ToList();

            invoices.ForEach(invoice => invoice.UserId = joinedGuestId);

            var invoiceLines = cx.InvoiceLines.Where(invoiceLine => invoiceLine.UserId == sourceUserId).
                                               ToList();

            invoiceLines.ForEach(invoiceLine => invoiceLine.UserId = joinedGuestId);

            // Invoice lines that are time-depletable are also marked depleted as they move to the
            // joined guest.
            invoiceLines.OfType<ITimeDepletable>().ToList().ForEach(iTimeDepletable => iTimeDepletable.IsDepleted = true);

            var invoicePayments = cx.InvoicePayments.Where(invoicePayment => invoicePayment.UserId == sourceUserId).
                                                     ToList();

            invoicePayments.ForEach(invoicePayment => invoicePayment.UserId = joinedGuestId);

            var depositPayments = cx.DepositPayments.Where(depositPayment => depositPayment.UserId == sourceUserId).
                                                     ToList();

            depositPayments.ForEach(depositPayment => depositPayment.UserId = joinedGuestId);

            var payments = cx.Payments.Where(payment => payment.UserId == sourceUserId).
                                       ToList();

            payments.ForEach(payment => payment.UserId = joinedGuestId);

            var session = cx.Sessions.Where(session => session.UserId == sourceUserId).
                                      ToList();

            session.ForEach(userSession => userSession.UserId = joinedGuestId);

            var sessionChange = cx.SessionsChanges.Where(sessionChange => sessionChange.UserId == sourceUserId).
                                                   ToList();

            sessionChange.ForEach(userSessionChange => userSessionChange.UserId = joinedGuestId);

            var usageSession = cx.UsageSessions.Where(usageSession => usageSession.UserId == sourceUserId).
                                                ToList();

            usageSession.ForEach(usageSession => usageSession.UserId = joinedGuestId);

            var usage = cx.Usage.Where(usage => usage.UserId == sourceUserId).
                                 ToList();

            usage.ForEach(usage => usage.UserId = joinedGuestId);

            var depositTransaction = cx.DepositTransactions.Where(depositTransaction => depositTransaction.UserId == sourceUserId).
                                                            ToList();

            depositTransaction.ForEach(depositTransaction => depositTransaction.UserId = joinedGuestId);

            var pointTransaction = cx.PointsTransaction.Where(pointTransaction => pointTransaction.UserId == sourceUserId).
                                                        ToList();

            pointTransaction.ForEach(pointTransaction => pointTransaction.UserId = joinedGuestId);

            var appStatEntries = cx.AppStats.Where(stat => stat.UserId == sourceUserId).
                                             ToList();

            appStatEntries.ForEach(stat => stat.UserId = joinedGuestId);

            // Here we are just deleting
            var appRatings = cx.AppRatings.Where(rating => rating.UserId == sourceUserId).
                                           ToList();

            cx.AppRatings.RemoveRange(appRatings);

            var userNotes = cx.UserNotes.Where(userNote => userNote.UserId == sourceUserId).
                                         ToList();

            cx.UserNotes.RemoveRange(userNotes);

            var userAttributes = cx.UserAttribute.Where(userAttribute => userAttribute.UserId == sourceUserId).
                                                  ToList();

            cx.UserAttribute.RemoveRange(userAttributes);

            // This call is required because SaveChanges only detects changes by itself when
            // automatic detection is on. Without it, the UserId reassignments above would not be
            // saved.
            cx.ChangeTracker.DetectChanges();
            cx.SaveChanges();
            cx.ClearEventCache();

            // Restore
            cx.IsEventsCached = isEventsCached;
            // Restoring these settings returns the caller's context to its earlier behaviour.
            cx.ChangeTracker.AutoDetectChangesEnabled = autoDetectChangesEnabled;

            return joinedGuestId;
        }

        /// <summary>
        /// Returns the id of a guest flagged IsJoined. If there is none, it creates one in the
        /// default guest group, or else in the first user group found. It throws
        /// ArgumentNullException when no group exists at all.
        /// </summary>
        private int GetJointGuestId(DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);

            try
            {
                // With no ordering, any joined guest may be returned if more than one exists.
                int? guestId = cx.UsersGuest.Where(x => x.IsJoined).
                                                   Select(x => (int?) x.Id).
                                                   FirstOrDefault();
                if (guestId == null)
                {
                    int? defaultGuestGroupId = GetDefaultGuestGroup(null, cx);

                    if (defaultGuestGroupId == null)
                    {
                        defaultGuestGroupId = cx.UserGroups.Select(userGroup => userGroup.Id as int?).
                                                            FirstOrDefault();
                    }

                    if (defaultGuestGroupId == null)
                    {
                        throw new System.ArgumentNullException("defaultGuestGroupId");
                    }

                    UserGuest newGuest = GetNewGuestUserInGroup(defaultGuestGroupId.Value, cx);
                    newGuest.IsJoined = true;

                    cx.UsersGuest.Add(newGuest);
                    // Saving assigns the database-generated Id to newGuest, which is read just
                    // below.
                    cx.SaveChanges();

                    guestId = newGuest.Id;
                }

                return guestId.Value;
            }
            catch
            {
                // The catch rethrows the original exception unchanged.
                throw;
            }
        }

        /// <summary>
        /// Standalone form that opens its own context and ReadCommitted transaction, so the lookup
        /// and any guest creation commit together.
        /// </summary>
        private int GetJointGuestId()
        {
            using var cx = GetDbNonProxyContext();
            using var dbContextTransaction = cx.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            var resInt = GetJointGuestId(cx);
            dbContextTransaction.Commit();
            return resInt;
        }

        #region Register

        /// <summary>
        /// Returns registers using the default filter set.
        /// </summary>
        public IEnumerable<Register> RegisterGet()
        {
            return RegisterGet(Filter.Default);
        }

        /// <summary>
        /// The filters become both a predicate and include paths. The no-tracking query is then
        /// shaped by ToResultSet, and the context is disposed when the method returns.
        /// </summary>
        public IEnumerable<Register> RegisterGet(IEnumerable<Filter> filters)
        {
            using var cx = GetDbNonProxyContext();

            var exp = ExpressionBuilder.GetExpression<Register>(filters);
            return cx.Registers.AsNoTracking().
                                Include(filters).
                                Where(exp).
                                ToResultSet(filters);
        }

        /// <summary>
        /// Throws for a null entity, otherwise inserts it and saves at once.
        /// </summary>
        public void RegisterAdd(Register entity)
        {
            ThrowIfEntityNull(entity);

            using var cx = GetDbNonProxyContext();
            cx.Registers.Add(entity);
            cx.SaveChanges();
        }

        public void RegisterUpdate(Register entity)
        {
            ThrowIfEntityNull(entity);

            using var cx = GetDbNonProxyContext();
            // Setting the state to Modified attaches the given entity and writes all of its
            // properties, not only the changed ones.
            cx.Entry(entity).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
            cx.SaveChanges();
        }

        #endregion Register

        #region ShiftStart

        public IEnumerable<ShiftInfo> ShiftInfoGet()
        {
            return ShiftInfoGet(Filter.Default);
        }

        /// <summary>
        /// Projects the filtered shifts into ShiftInfo rows. Each row is then marked connected when
        /// any connected manager dispatcher principal has the same register id. The connection list
        /// is fetched again for every row.
        /// </summary>
        public IEnumerable<ShiftInfo> ShiftInfoGet(IEnumerable<Filter> filters)
        {
            using var cx = GetDbNonProxyContext();
            var exp = ExpressionBuilder.GetExpression<Shift>(filters);

            IQueryable<Shift> query = cx.Shifts.AsNoTracking().
                                                Include(filters).
                                                Where(exp);

            var res = ShiftInfoGet(query).ToResultSet(filters);

            res.ForEach(entry =>
            {
                entry.IsConnected = ManagerDispatcherConnectedGet().Where(x =>
                {
                    int? x_registerId = (x.Principal as Gizmo.Web.Hubs.ManagerDispatcherPrincipal)?.RegisterId;
                    // A null RegisterId is compared as 0. A principal that is not a
                    // ManagerDispatcherPrincipal gives null, which never equals an int, so such
                    // connections never count. Example: a shift on register 3 with one dispatcher
                    // connected on register 3 gives IsConnected true.
                    int y_registerId = entry.RegisterId ?? 0;

                    return x_registerId == y_registerId;

                }).Any();
            });

            return res;
        }

        /// <summary>
        /// Register and operator ids come from EnsureRegister and EnsureShiftOperator. The async
        /// start then runs to completion before the context is disposed.
        /// </summary>
        public Shift ShiftStart(decimal startCash)
        {
            int registerId = EnsureRegister();
            int shiftOperatorId = EnsureShiftOperator();

            using var cx = GetDbNonProxyContext();
            return ShiftStartAsync(registerId, shiftOperatorId, startCash, cx).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Same as above, but the caller supplies the operator id in place of EnsureShiftOperator.
        /// </summary>
        public Shift ShiftStart(int operatorId, decimal startCash)
        {
            int registerId = EnsureRegister();

            using var cx = GetDbNonProxyContext();
            return ShiftStartAsync(registerId, operatorId, startCash, cx).GetAwaiter().GetResult();
        }
        #endregion ShiftStart

        #region ShiftEnd

        /// <summary>
        /// Ends the current operator's active shift. SingleOrDefault throws if that operator has
        /// more than one active shift. When none is found, the error reported is
        /// AnotherOperatorIsEnding.
        /// </summary>
        public void ShiftEnd(IEnumerable<ShiftCount> shiftCounts)
        {
            int opeartorId = EnsureShiftOperator();

            using var cx = GetDbNonProxyContext();
            int? shiftId = cx.Shifts.Where(x => x.OperatorId == opeartorId &&
                                                     x.IsActive).
                                       Select(x => (int?)x.Id).
                                       SingleOrDefault();

            if (shiftId == null)
            {
                throw new ShiftException(ShiftExceptionErrorCode.AnotherOperatorIsEnding);
            }

            ShiftEndAsync(shiftId.Value, shiftCounts, cx).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Ends the given shift directly, skipping the operator lookup.
        /// </summary>
        public void ShiftEnd(int shiftId, IEnumerable<ShiftCount> shiftCounts)
        {
            using var cx = GetDbNonProxyContext();
            ShiftEndAsync(shiftId, shiftCounts, cx).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Flags an active shift as ending. The read, the checks and the write all sit in one
        /// Serializable transaction that commits only after the save.
        /// </summary>
        public void ShiftLock(int shiftId)
        {
            using var cx = GetDbNonProxyContext();
            using var dbContextTransaction = cx.Database.BeginTransaction(System.Data.IsolationLevel.Serializable);

            Shift shiftEntity = cx.Shifts.SingleOrDefault(shiftEntity => shiftEntity.Id == shiftId);
            // The checks run in order: not found, then already ended, then already ending. Each
            // case throws its own ShiftException code.
            if (shiftEntity == null)
            {
                throw new ShiftException(ShiftExceptionErrorCode.ShiftNotFound);
            }
            else if (!shiftEntity.IsActive)
            {
                throw new ShiftException(ShiftExceptionErrorCode.ShiftEnded);
            }
            else if (shiftEntity.IsEnding)
            {
                throw new ShiftException(ShiftExceptionErrorCode.ShiftEnding);
            }

            shiftEntity.IsEnding = true;
            // Only IsEnding is flagged, so the save updates just that column.
            cx.Entry(shiftEntity).Property(shiftEntry => shiftEntry.IsEnding).IsModified = true;

            cx.SaveChanges();
            dbContextTransaction.Commit();
        }

        #endregion ShiftEnd
    }
}
