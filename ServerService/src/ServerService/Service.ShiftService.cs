/*
 * Runs the shift lifecycle for the current operator and register: starting a shift, clearing its
 * IsEnding lock, ending it, and working out which shift a request belongs to. Starting and ending
 * first talk to the fiscal printer through the companion handler when one is enabled, and turn its
 * errors into server FiscalPrinterException codes. They then change the database inside a
 * serializable transaction, with context events held back until commit.
 * EnsureRegisterAndShiftAsync combines the thread's operator id, the principal's register and the
 * operator's ShiftOption to pick the active shift, and it rejects a shift flagged IsEnding.
 * ShiftInfoGet turns shift queries into ShiftInfo rows, and the getters add whether a manager
 * dispatcher for that register is connected.
 */
using System;
using Gizmo.Web.Hubs;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.PointOfService;
using Gizmo.PointOfService.Enums;
using Gizmo.PointOfService.Models;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Services;
using Gizmo.Server.Web.Hubs;
using IntegrationLib;
using SharedLib;
using FiscalPrinterException = Gizmo.Server.Exceptions.FiscalPrinterException;

namespace ServerService
{
    public partial class Service : IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService
    {
        /// <summary>
        /// Clears the IsEnding lock of a shift so EnsureRegisterAndShiftAsync accepts requests for
        /// it again. The checks run in order, so a shift that is both unlocked and inactive reports
        /// EntityIsNotLocked, not ShiftNotActive.
        /// </summary>
        public void ShiftUnLock(int shiftId)
        {
            // The serializable transaction keeps the read of IsEnding and IsActive and the update
            // together, so a concurrent end cannot slip between them.
            using (var cx = GetDbNonProxyContext())
            using (var trx = cx.Database.BeginTransaction(IsolationLevel.Serializable))
            {
                var shift = cx.Shifts.Where(shiftEntity => shiftEntity.Id == shiftId).SingleOrDefault();
                if (shift == null) throw new ShiftException(ShiftExceptionErrorCode.EntityDoesNotExist);
                if (!shift.IsEnding) throw new ShiftException(ShiftExceptionErrorCode.EntityIsNotLocked);
                if (!shift.IsActive) throw new ShiftException(ShiftExceptionErrorCode.ShiftNotActive);

                shift.IsEnding = false;
                // Flags the IsEnding column as modified directly, so SaveChanges writes it without
                // relying on the change tracker noticing the change.
                cx.Entry(shift).Property(shiftEntry => shiftEntry.IsEnding).IsModified = true;
                cx.SaveChanges();

                // Without this commit, disposing the transaction at the end of the using block
                // rolls the update back.
                trx.Commit();
            }
        }

        /// <summary>
        /// Creates query used for constructing lists of <see cref="ShiftInfo"/> objects.
        /// </summary>
        /// <param name="shiftQuery"><see cref="IQueryable{T}"/> containing <see cref="Shift"/> objects.</param>
        /// <returns><see cref="IQueryable{T}"/> containing <see cref="ShiftInfo"/> objects. for shifts in passed query.</returns>
        private IQueryable<ShiftInfo> ShiftInfoGet(IQueryable<Shift> shiftQuery)
        {
            //check if shifts are selected
            if (shiftQuery == null) throw new ArgumentNullException("shiftQuery");

            //Transform query to contain ShiftInfo objects
            var shiftInfoQuery = shiftQuery.Select(shift => new ShiftInfo()
                                                    {
                                                        IsActive = shift.IsActive,
                                                        OperatorId = shift.OperatorId,
                                                        Operator = shift.Operator.Username,
                                                        RegisterId = shift.RegisterId,
                                                        RegisterNumber = shift.Register.Number,
                                                        ShiftId = shift.Id,
                                                        RegisterName = shift.Register.Name,
                                                        ShiftStart = shift.Start,
                                                        StartCash = shift.StartCash,
                                                        IsEnding = shift.IsEnding,
                                                        EndedById = shift.EndedById,
                                                        EndedBy = shift.EndedBy != null ? shift.EndedBy.Username : null,
                                                        CreatedById = shift.CreatedById,
                                                        CreatedBy = shift.CreatedBy != null ? shift.CreatedBy.Username : null,
                                                    });
            // The query is returned unexecuted, so callers can add SingleOrDefault or other
            // operators and it runs as one database query. EndedBy and CreatedBy come out null
            // when no such user is linked.
            return shiftInfoQuery;
        }

        /// <summary>
        /// Starts new shift for operator and register.
        /// </summary>
        /// <param name="registerId">register for shift</param>
        /// <param name="operatorId">operator, current shift operator id</param>
        /// <param name="startCash">start cash</param>
        /// <param name="ct">cancelation token</param>
        /// <returns>newly started shift</returns>
        private async Task<Shift> ShiftStartAsync(int registerId, int operatorId, decimal startCash, DefaultDbContext cx, CancellationToken ct = default)
        {
            // The context is supplied by the caller, who owns it and disposes it.
            ThrowIfContextIsNull(cx);

            // A start cash of zero is allowed; only negative amounts are rejected.
            if (startCash < 0) throw new ArgumentOutOfRangeException( "startCash");

            var register = await cx.DemandFindEntityAsync<Register>(registerId, ct);
            var userOperator = await cx.DemandFindEntityAsync<UserOperator>(operatorId, ct);
            var shiftOption = userOperator.ShiftOptions;
            // Operators with no shift rule cannot start a shift, even though
            // EnsureRegisterAndShiftAsync treats NoRuleDefined like PerOperator when it looks one
            // up.
            if (shiftOption == ShiftOption.NoRuleDefined) throw new ShiftException(ShiftExceptionErrorCode.ShiftOptionNotDefined);

            if (IsFiscalPrinterEnabled)
            {
                try
                {
                    // The printer shift is opened only when the printer does not already report it
                    // open, so a shift left open on the device is reused as is.
                    var status = await CompanionRequestHandler.GetPrinterStatusAsync(ct);

                    if (status.ShiftStatus != FiscalPrinterShiftStatus.Open)
                    {
                        // The cashier data sent to the printer is built from the operator who will
                        // own the new shift.
                        var cashier = await FiscalReceiptCahierAsync(userOperator, cx, ct);

                        await CompanionRequestHandler.OpenShiftAsync(cashier, ct);
                    }
                }
                catch (CompanionNoConnectioNexcption)
                {
                    // Each known companion or driver failure is mapped to a server
                    // FiscalPrinterException with its own error code. A driver error keeps its
                    // native code, and any other exception is rethrown unchanged by the bare
                    // catch.
                    throw new FiscalPrinterException(FiscalPrinterExceptionErrorCode.CompanionNotResponding);
                }
                catch (FiscalPrinterDriverException driverExc)
                {
                    throw new FiscalPrinterException(driverExc.Message, FiscalPrinterExceptionErrorCode.NativeErrorReturened, driverExc.NativeErrorCode);
                }
                catch (Gizmo.PointOfService.FiscalPrinterException fiscalExc)
                {
                    throw new FiscalPrinterException(fiscalExc.Message, FiscalPrinterExceptionErrorCode.FiscalPrinterError, fiscalExc.ErrorCode);
                }
                catch
                {
                    throw;
                }
            }

            // The printer work above runs before this transaction starts, so a rejection by the
            // database checks below does not reverse a printer shift opened above.
            using var trx = cx.Database.BeginTransaction(IsolationLevel.Serializable);

            // While IsEventsCached is true, the context holds its events so they can be raised
            // together after the commit.
            cx.IsEventsCached = true;

            //fetches active shift for operator
            bool anyOperatorShift = await cx.Shifts.Where(x => x.IsActive && x.OperatorId == operatorId).AnyAsync(ct);

            // An operator who already has an active shift on any register is rejected. This case
            // reports the same AlreadyStartedForRegister code as the register check below.
            if (anyOperatorShift)
            {
                throw new ShiftException(ShiftExceptionErrorCode.AlreadyStartedForRegister);
            }

            // Under serializable isolation, two concurrent starts for the same register cannot
            // both read "no active shift" and then both insert.
            bool anyRegisterShift = await cx.Shifts.Where(x => x.IsActive && x.RegisterId == registerId).AnyAsync(ct);

            if (anyRegisterShift)
            {
                throw new ShiftException(ShiftExceptionErrorCode.AlreadyStartedForRegister);
            }

            // Start uses the server's local clock.
            var shift = new Shift()
                        {
                            OperatorId = operatorId,
                            RegisterId = registerId,
                            StartCash = startCash,
                            IsActive = true,
                            Start = DateTime.Now,
                        };

            cx.Shifts.Add(shift);
            // The insert and its checks commit as one unit, so the returned entity matches the
            // stored row.
            await cx.SaveChangesAsync(ct);

            trx.Commit();

            cx.IsEventsCached = false;
            // Events are raised only after the commit, so listeners never see a shift that might
            // still roll back.
            cx.RaiseEventCache();

            return shift;
        }

        /// <summary>
        /// Ends <see cref="Shift"/>.
        /// </summary>
        /// <param name="shiftId"><see cref="Shift"/> id</param>
        /// <param name="shiftCounts">shift counts for selected shift</param>
        /// <param name="ct">cancelation token</param>
        /// <returns>Task</returns>
        private async Task ShiftEndAsync(int shiftId, IEnumerable<ShiftCount> shiftCounts, DefaultDbContext cx, CancellationToken ct = default)
        {
            ThrowIfContextIsNull(cx);

            // A null list is treated as empty, so a shift can be ended without recording any
            // counts.
            if (shiftCounts == null) shiftCounts = new List<ShiftCount>();

            // The ending operator is the operator on the current thread, who need not own the
            // shift; this id is stored as EndedById.
            var opeartorId = EnsureShiftOperator();

            if (IsFiscalPrinterEnabled)
            {
                try
                {
                    // Unlike starting, ending does not read the printer status first; the close
                    // request is always sent with the ending operator as cashier.
                    var accountInfo = await cx.DemandFindEntityAsync<UserOperator>(opeartorId, ct);

                    FiscalPrinterCashier cashier = await FiscalReceiptCahierAsync(accountInfo, cx, ct);
         
                    await CompanionRequestHandler.CloseShiftAsync(cashier, ct);
                }
                catch (CompanionNoConnectioNexcption)
                {
                    throw new FiscalPrinterException(FiscalPrinterExceptionErrorCode.CompanionNotResponding);
                }
                catch (FiscalPrinterDriverException driverExc)
                {
                    throw new FiscalPrinterException(driverExc.Message, FiscalPrinterExceptionErrorCode.NativeErrorReturened, driverExc.NativeErrorCode);
                }
                catch (Gizmo.PointOfService.FiscalPrinterException fiscalExc)
                {
                    throw new FiscalPrinterException(fiscalExc.Message, FiscalPrinterExceptionErrorCode.FiscalPrinterError, fiscalExc.ErrorCode);
                }
                catch
                {
                    throw;
                }
            }
            
            // The printer shift is already closed at this point, so a later database failure
            // leaves the printer and the database out of step.
            using var trx = cx.Database.BeginTransaction(IsolationLevel.Serializable);

            cx.IsEventsCached = true;
            //needs to be selected with transaction to preserve database consitency
            var shift = await cx.Shifts.Where(x => x.Id == shiftId).SingleOrDefaultAsync(ct);
            if (shift == null) throw new ShiftException(ShiftExceptionErrorCode.EntityDoesNotExist);
            // Ending a shift that is already inactive is rejected, so EndTime and EndedById are
            // written only once.
            if (!shift.IsActive) throw new ShiftException(ShiftExceptionErrorCode.ShiftNotActive);

            shift.IsActive = false;
            shift.EndTime = DateTime.Now;
            shift.EndedById = opeartorId;
            // Ending also clears any IsEnding lock, so a shift locked for ending does not need
            // ShiftUnLock first.
            shift.IsEnding = false;

            // Only these four columns are marked, which limits the UPDATE to the end-of-shift
            // fields.
            cx.Entry(shift).Property(x => x.IsActive).IsModified = true;
            cx.Entry(shift).Property(x => x.EndTime).IsModified = true;
            cx.Entry(shift).Property(x => x.EndedById).IsModified = true;
            cx.Entry(shift).Property(x => x.IsEnding).IsModified = true;

            //links shift id for all provided shift counts
            foreach (var shiftCount in shiftCounts)
            {
                // The loaded shift's id overrides any ShiftId the caller set on the counts, so
                // every count is attached to the shift being ended.
                shiftCount.ShiftId = shift.Id;
            }

            cx.ShiftCounts.AddRange(shiftCounts);
            // A single SaveChanges writes the shift update and the new counts, so both commit or
            // roll back together.
            await cx.SaveChangesAsync(ct);

            trx.Commit();
            cx.IsEventsCached = false;
            cx.RaiseEventCache();
        }

        public async Task PrintXReportAsync(CancellationToken ct = default)
        {
            // When no fiscal printer is enabled, the method does nothing and completes normally.
            if (IsFiscalPrinterEnabled)
            {
                try
                {
                    FiscalPrinterStatusInfo status = await CompanionRequestHandler.GetPrinterStatusAsync(ct);

                    // An X report needs an open printer shift; there is no fallback when the shift
                    // is closed.
                    if (status.ShiftStatus == FiscalPrinterShiftStatus.Open)
                    {
                        await CompanionRequestHandler.PrintXReportAsync(ct);
                    }
                    else
                    {
                        // This is the server exception type, not the PointOfService one, so none
                        // of the typed catches below match it and the bare catch rethrows it
                        // unchanged.
                        throw new FiscalPrinterException(FiscalPrinterExceptionErrorCode.PrinterShiftIsClosed);
                    }
                }
                catch (CompanionNoConnectioNexcption)
                {
                    throw new FiscalPrinterException(FiscalPrinterExceptionErrorCode.CompanionNotResponding);
                }
                catch (FiscalPrinterDriverException driverExc)
                {
                    throw new FiscalPrinterException(driverExc.Message, FiscalPrinterExceptionErrorCode.NativeErrorReturened, driverExc.NativeErrorCode);
                }
                catch (Gizmo.PointOfService.FiscalPrinterException fiscalExc)
                {
                    throw new FiscalPrinterException(fiscalExc.Message, FiscalPrinterExceptionErrorCode.FiscalPrinterError, fiscalExc.ErrorCode);
                }
                catch
                {
                    throw;
                }
            }
        }

        public void PrintZReport()
        {
        }
        #region ShiftService

        /// <summary>
        /// <see cref="IShiftRepository.GetRegister()"/>
        /// </summary>
        /// <returns>Id for workstation/service</returns>
        private int? GetCurrentRegister()
        {
            // Returns null when there is no manager principal or when the principal has no
            // register.
            return CurrentManagerPrincipal?.RegisterId;
        }

        /// <summary>
        /// <see cref="IShiftRepository.EnsureRegister()"/>
        /// </summary>
        /// <returns>Id for workstation/service</returns>
        /// <exception cref="ShiftException">if <see cref="GetCurrentRegister"/> does not have value</exception>
        private int EnsureRegister()
        {
            var registerId = GetCurrentRegister();
            // Turns a missing register into NoRegisterSelected, so callers always get a concrete
            // id.
            return registerId ?? throw new ShiftException(ShiftExceptionErrorCode.NoRegisterSelected);
        }

        /// <summary>
        /// Ensures <see cref="CurrentThreadOperatorId"/> is valid
        /// </summary>
        /// <returns>operator id</returns>
        /// <exception cref="ShiftException">if <see cref="CurrentThreadOperatorId"/> does not have value
        /// with <see cref="ShiftExceptionErrorCode.NoOperatorSelected"/></exception>
        private int EnsureShiftOperator()
        {
            var operatorId = CurrentThreadOperatorId;
            // The operator id comes from the current thread; a thread without one fails with
            // NoOperatorSelected.
            return operatorId ?? throw new ShiftException(ShiftExceptionErrorCode.NoOperatorSelected);
        }

        /// <inheritdoc cref="IShiftRepository.RegisterGetCurrent"/>
        public Register RegisterGetCurrent()
        {
            // Blocks the calling thread until the async lookup finishes, with no cancellation.
            return RegisterGetCurrentAsync(default).GetAwaiter().GetResult();
        }

        /// <inheritdoc cref="IShiftRepository.RegisterGetCurrentAsync"/>
        public async Task<Register> RegisterGetCurrentAsync(CancellationToken ct = default)
        {
            // The register is resolved before a context is opened, so a missing register fails
            // without touching the database.
            var registerId = EnsureRegister();

            using (var cx = GetDbNonProxyContext())
            {
                var register = await cx.DemandFindEntityAsync<Register>(registerId, ct);
                return register;
            }
        }

        /// <summary>
        /// Verifies that operator and you are that are found in active shift information are associated with those retreived from shift rule settings.
        /// </summary>
        /// <returns>tuple of register and active shift if an active shift exists</returns>
        private (int? registerId, int? shiftId) EnsureRegisterAndShift(DefaultDbContext cx)
        {
            // Synchronous wrapper that blocks on the async version with no cancellation token.
            return EnsureRegisterAndShiftAsync(cx, default).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Verifies that operator and you are that are found in active shift information are
        /// associated with those retreived from shift rule settings.
        /// </summary>
        /// <returns>tuple of register and active shift if an active shift exists</returns>
        public async Task<(int? registerId, int? shiftId)> EnsureRegisterAndShiftAsync(DefaultDbContext cx, CancellationToken ct = default)
        {
            ThrowIfContextIsNull(cx);

            // A request with an HTTP principal but no manager principal skips every check and gets
            // (null, null), meaning no register or shift is bound.
            if (CurrentManagerPrincipal == null && HttpContextIdentityProvider.Current?.CurrentPrincipal != null)
            {
                return (null, null);
            }

            int? currentShiftId;

            var operatorId = EnsureShiftOperator();
            // Casting to ShiftOption? lets a missing operator come back as null instead of the
            // enum's default value, which the next line turns into EntityNotFoundException.
            var shiftOption = await cx.UsersOperator.Where(userOperator => userOperator.Id == operatorId)
                                               .Select(userOperator => (ShiftOption?)userOperator.ShiftOptions)
                                               .SingleOrDefaultAsync(ct);

            if (!shiftOption.HasValue) throw new EntityNotFoundException(operatorId, typeof(UserOperator));

            int? registerId = GetCurrentRegister();
            if (!registerId.HasValue) throw new ShiftException(ShiftExceptionErrorCode.NoRegisterSelected);

            // The same nullable trick gives three outcomes: null means the register does not
            // exist, true means it is deleted, and false means it can be used.
            bool? isRegisterDeleted = await cx.Registers.Where(register => register.Id == registerId).Select(register => (bool?)register.IsDeleted).SingleOrDefaultAsync(ct);

            if (!isRegisterDeleted.HasValue) throw new EntityNotFoundException(registerId.Value, typeof(Register));
            if (isRegisterDeleted.Value) throw new ShiftException(ShiftExceptionErrorCode.SelectedRegisterIsDeleted);

            currentShiftId = null;

            switch (shiftOption.Value)
            {
                case ShiftOption.NoRuleDefined:
                case ShiftOption.PerOperator:
                    // Without a per-register rule, the lookup takes the register's active shift
                    // whoever owns it. No shift gives null, which is allowed, and two active
                    // shifts on the register make SingleOrDefault throw.
                    currentShiftId = await cx.Shifts.AsNoTracking().Where(x => x.RegisterId == (int)registerId && x.IsActive).Select(x => (int?)x.Id).SingleOrDefaultAsync(ct/*user cancellatioon token*/);
                    break;

                case ShiftOption.PerRegister:
                    // PerRegister needs the current operator's own active shift on this register.
                    // For example, operator 5 at register 2 with active shift 10 gets 10, and with
                    // no such shift the call throws NoActiveShift.
                    currentShiftId = await cx.Shifts.AsNoTracking().Where(x => x.OperatorId == operatorId && x.RegisterId == (int)registerId && x.IsActive).Select(x => (int?)x.Id).FirstOrDefaultAsync(ct/*user cancellatioon token*/);
                    if (currentShiftId == null) throw new ShiftException(ShiftExceptionErrorCode.NoActiveShift);

                    // Even with its own shift, the request is rejected if any other operator also
                    // has an active shift on the same register.
                    if (await cx.Shifts.AsNoTracking().Where(x => x.OperatorId != operatorId && x.RegisterId == (int)registerId && x.IsActive).AnyAsync(ct))
                    {
                        throw new ShiftException(ShiftExceptionErrorCode.AlreadyStartedForRegister);
                    }
                    break;

                default:
                    // Any ShiftOption value not handled above is rejected.
                    throw new ArgumentException("shiftOption");
            }

            if (currentShiftId != null)
            {
                // Don't allow requests with current shift that is in process of ending 
                var isEnding = await cx.Shifts.Where(shift => shift.Id == currentShiftId).Select(shift => (bool?)shift.IsEnding).SingleOrDefaultAsync(ct);
                // The shift was found moments ago, so a missing row here means it was removed
                // between the two queries.
                if (isEnding == null) throw new EntityNotFoundException(currentShiftId.Value, typeof(Shift));
                if (isEnding.Value) throw new ShiftException(ShiftExceptionErrorCode.ShiftIsLocked);
            }

            // registerId is always set at this point, while shiftId can be null only under
            // NoRuleDefined or PerOperator.
            return (registerId, currentShiftId);
        }

        /// <summary>
        /// Loads <see cref="Shift"/> entity that is active
        /// </summary>
        /// <param name="opertorId">Operator id</param>
        /// <param name="cx">Datatbase context</param>
        /// <param name="ct">The cancellation token observed while waiting for the task to complete.</param>
        /// <returns>Shift that is pending</returns>
        private async Task<int?> ShiftGetActiveAsync(int opertorId, DefaultDbContext cx, CancellationToken ct)
        {
            ThrowIfContextIsNull(cx);

            //makes sure operator exist
            await cx.DemandFindAsync<UserOperator>(opertorId, ct);

            // Returns the id of the operator's first active shift, or null when there is none.
            // FirstOrDefault does not throw when several are active.
            var result = await cx.Shifts.Where(shift => shift.IsActive).Where(shift => shift.OperatorId == opertorId).Select(shift => (int?)shift.Id).FirstOrDefaultAsync(ct);

            return result;
        }

        /// <inheritdoc cref="IShiftRepository.GetActiveShift"/>
        public ShiftInfo GetActiveShift()
        {
            var currentOperatorId = EnsureShiftOperator();

            using (var cx = GetDbNonProxyContext())
            {
                // SingleOrDefault returns null when the operator has no active shift and throws if
                // the operator has more than one.
                var entry = ShiftInfoGet(cx.Shifts.Where(shift => shift.OperatorId == currentOperatorId && shift.IsActive)).SingleOrDefault();
                if (entry != null)
                {
                    // The shift counts as connected when any connected dispatcher is a
                    // ManagerDispatcherPrincipal on the same register; other principal types give
                    // null and never match.
                    entry.IsConnected = ManagerDispatcherConnectedGet().Where(x => (x.Principal as ManagerDispatcherPrincipal)?.RegisterId == entry.RegisterId).Any();
                }
                return entry;
            }
        }

        /// <inheritdoc cref="IShiftRepository.GetActiveRegisterShift"/>
        public ShiftInfo GetActiveRegisterShift()
        {
            var currentRegister = EnsureRegister();
            // Both a register and an operator must be set, but the query below filters only by
            // register, so the shift it returns can belong to any operator.
            var currentOperatorId = EnsureShiftOperator();

            using (var cx = GetDbNonProxyContext())
            {
                // SingleOrDefault throws if the register has more than one active shift, which the
                // serializable start transaction is meant to prevent.
                var entry = ShiftInfoGet(cx.Shifts.Where(x=> x.IsActive && x.RegisterId == currentRegister)).SingleOrDefault();
                if (entry != null)
                {
                    entry.IsConnected = ManagerDispatcherConnectedGet().Where(x => (x.Principal as ManagerDispatcherPrincipal)?.RegisterId == entry.RegisterId).Any();
                }
                return entry;
            }
        }
        #endregion
    }
}
