/*
 * Manages cash-register shifts. It lists and fetches shifts, starts a shift, locks and unlocks it
 * through the IsEnding flag, ends it while recording per-payment-method counts, and computes the
 * amounts expected in the drawer. Most operations open their own non-proxy database context; the
 * writing operations run a Serializable transaction, save, commit and then publish a real-time
 * event. Start and end also call the fiscal printer before their transaction when FinancialConfig
 * enables it, and they hold context events until after commit. The Active variants first resolve
 * the operator's single active shift id and then delegate to the id-based methods.
 */
using ServerService;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Web.Api.Messaging;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SharedLib;
using SharedLib.Configuration;
using System;
using System.Data;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    /// <summary>
    /// Holds only injected services and a mapping delegate, so calls share no in-memory state;
    /// anything shared between calls lives in the database.
    /// </summary>
    [Register(typeof(IShiftService))]
    public sealed class ShiftService : IShiftService
    {
        #region Construct
        private readonly IRealTimeEventsService _realTimeEventsService;
        private readonly IShiftRequirementService _requirementService;
        private readonly IGizmoDbContextProviderConcrete _dbContextProvider;
        /// <summary>
        /// Read through CurrentValue on every start and end, so a change to EnableFiscalPrinter
        /// applies from the next call without recreating the service.
        /// </summary>
        private readonly IOptionsMonitor<FinancialConfig> _financialOptions;
        /// <summary>
        /// Used only when EnableFiscalPrinter is true, and always with the caller's context before
        /// that caller's transaction begins.
        /// </summary>
        private readonly FiscalPrinterService _fiscalPrinterService;

        public ShiftService(IGizmoDbContextProviderConcrete dbContextProvider,
                            IShiftRequirementService requirementService,
                            FiscalPrinterService fiscalPrinterService,
                            IRealTimeEventsService realTimeEventsService,
                            IOptionsMonitor<FinancialConfig> financialOptions)
        {
            _dbContextProvider = dbContextProvider;
            _requirementService = requirementService;
            _fiscalPrinterService = fiscalPrinterService;
            _financialOptions = financialOptions;
            _realTimeEventsService = realTimeEventsService;
        }
        #endregion
        #region Provider

        /// <summary>
        /// Shared by both GetAsync overloads and applied in memory to loaded entities. The entity's
        /// Start becomes StartTime; EndedById is not carried into the model.
        /// </summary>
        Func<Shift, ShiftModel> _modelMap = request => new ShiftModel()
        {
            EndTime = request.EndTime,
            Id = request.Id,
            IsActive = request.IsActive,
            IsEnding = request.IsEnding,
            OperatorId = request.OperatorId,
            RegisterId = request.RegisterId,
            StartCash = request.StartCash,
            StartTime = request.Start
        };

        #endregion
        #region Crud
        /// <summary>
        /// Applies each non-null filter value as a further AND condition; a filter with every value
        /// null pages over all shifts.
        /// </summary>
        public async Task<PagedList<ShiftModel>> GetAsync(ShiftFilterModel filter, CancellationToken cancellationToken = default)
        {
            using (var cx = _dbContextProvider.GetDbNonProxyContext())
            {
                var query = cx.Shifts.AsQueryable();

                //filters
                if (filter.IsActive != null)
                    query = query.Where(e => e.IsActive == filter.IsActive);

                if (filter.RegisterId != null)
                    query = query.Where(e => e.RegisterId == filter.RegisterId);

                if (filter.OperatorId != null)
                    query = query.Where(e => e.OperatorId == filter.OperatorId);

                if (filter.RegisterId != null)
                    query = query.Where(e => e.RegisterId == filter.RegisterId);

                // Paging and cursors come from PaginateAsync, which is driven by the same filter
                // object; the page it returns still holds Shift entities.
                var result = await query.PaginateAsync<Shift, ShiftModel>(filter, cancellationToken);

                // Maps only the entities of the current page, after the database query has run.
                var data = result.Data.Select(e => _modelMap(e));

                return new PagedList<ShiftModel>(data)
                {
                    NextCursor = result.NextCursor,
                    PrevCursor = result.PrevCursor
                };
            }
        }

        /// <summary>
        /// There is no null check here: whatever DemandFindEntityAsync returns for the id goes
        /// straight into the model map.
        /// </summary>
        public async Task<ShiftModel> GetAsync(int id, CancellationToken cancellationToken = default)
        {
            using (var dbContext = _dbContextProvider.GetDbNonProxyContext())
            {
                var result = _modelMap(await dbContext.DemandFindEntityAsync<Shift, ShiftModel>(id, cancellationToken));

                return result;
            }
        }
        #endregion
        #region Operations
        /// <summary>
        /// Returns null when the operator has no active shift. The id is looked up on a separate
        /// context inside ActiveGetAsync, and this context only projects that row.
        /// </summary>
        public async Task<ActiveShiftModel?> ActiveAsync(int operatorId, CancellationToken cancellationToken = default)
        {
            using (var cx = _dbContextProvider.GetDbNonProxyContext())
            {
                var activeShiftId = await ActiveGetAsync(operatorId, cancellationToken);

                if (activeShiftId == null)
                    return null;

                // BranchId is always reported as 0; only RegisterId and Id come from the stored
                // shift.
                var activeShift = await cx.Shifts.Where(shift => shift.Id == activeShiftId)
                                                 .Select(shift => new ActiveShiftModel
                                                 {
                                                     BranchId = 0,
                                                     RegisterId = shift.RegisterId,
                                                     Id = shift.Id
                                                 }).SingleOrDefaultAsync(cancellationToken);

                return activeShift;
            }

        }



        /// <summary>
        /// Ends a shift and stores the operator's counted amounts in order: fiscal close,
        /// transactional update of the shift plus insert of ShiftCount rows, commit, release of
        /// cached events, then the real-time event.
        /// </summary>
        public async Task<UpdateResult> EndAsync(int id, ShiftEndModel shiftEndModel, CancellationToken cancellationToken = default)
        {
            // The operator who ends the shift comes from the requirement service, not from the
            // shift, and is the value written to EndedById.
            var operatorId = _requirementService.ShiftOperatorEnsure();


            using (var dbContext = _dbContextProvider.GetDbNonProxyContext())
            {
                //ensure fiscal printer shiftz
                if (_financialOptions.CurrentValue.EnableFiscalPrinter)
                    await _fiscalPrinterService.ShiftCloseAsync(operatorId, dbContext, cancellationToken);

                // From here to the commit, the read of the shift, its update and the count inserts
                // form one Serializable transaction.
                using (var tran = dbContext.Database.BeginTransaction(IsolationLevel.Serializable))
                {
                    //get shift
                    dbContext.IsEventsCached = true;
                    var shift = await dbContext.Shifts
                                               .Where(x => x.Id == id)
                                               .SingleOrDefaultAsync(cancellationToken);

                    // A missing shift throws NotFound and an already ended shift throws NotActive,
                    // and in both cases nothing is saved. Ending a shift that is locked is
                    // allowed, and it clears the lock.
                    if (shift == null)
                        throw new ShiftException(ShiftExceptionErrorCode.NotFound);

                    //be sure shift is active
                    if (!shift.IsActive)
                        throw new ShiftException(ShiftExceptionErrorCode.NotActive);

                    //close shift
                    shift.IsActive = false;
                    shift.EndTime = DateTime.Now;
                    shift.EndedById = operatorId;
                    shift.IsEnding = false;

                    // Marks these three columns explicitly as modified so that SaveChangesAsync
                    // writes them.
                    dbContext.Entry(shift).Property(x => x.IsActive).IsModified = true;
                    dbContext.Entry(shift).Property(x => x.EndTime).IsModified = true;
                    dbContext.Entry(shift).Property(x => x.IsEnding).IsModified = true;

                    //registet transactions
                    var payinsTotal = await dbContext.RegisterTransactions
                                                     .Where(e => e.Type == RegisterTransactionType.PayIn)
                                                     .Where(e => e.ShiftId == shift.Id)
                                                     .Select(e => e.Amount)
                                                     .DefaultIfEmpty()
                                                     .SumAsync(cancellationToken);

                    // Sums pay-outs the same way as the pay-in query above.
                    var payOutsTotal = await dbContext.RegisterTransactions
                                                      .Where(e => e.Type == RegisterTransactionType.PayOut)
                                                      .Where(e => e.ShiftId == shift.Id)
                                                      .Select(e => e.Amount)
                                                      .DefaultIfEmpty()
                                                      .SumAsync(cancellationToken);

                    // The public overload opens its own context, so the expected figures are read
                    // outside this transaction.
                    var expected = await ExpectedAsync(id, cancellationToken);

                    // Only the row for payment method -1 carries the shift's pay-in and pay-out
                    // totals. Expected comes from the entry for the same method, and it is 0 when
                    // that method has no non-zero expected amount. For example, a count for -1
                    // with Actual 100 against an expected -1 amount of 120 is stored with Expected
                    // 120. The projection is lazy and is enumerated by AddRange.
                    var counts = shiftEndModel.Counts.Select(m => new ShiftCount()
                    {
                        Actual = m.Actual,
                        PayIns = m.PaymentMethodId == -1 ? payinsTotal : 0,
                        PayOuts = m.PaymentMethodId == -1 ? payOutsTotal : 0,
                        Expected = expected.Exepected.Where(e => e.PaymentMethodId == m.PaymentMethodId).Select(e => e.Amount).SingleOrDefault(),
                        ShiftId = id,
                        PaymentMethodId = m.PaymentMethodId
                    });

                    dbContext.ShiftCounts.AddRange(counts);

                    // If the save or the commit throws, the cached events are never raised and no
                    // ShiftEnded message is sent.
                    await dbContext.SaveChangesAsync(cancellationToken);

                    tran.Commit();

                    dbContext.IsEventsCached = false;

                    dbContext.RaiseEventCache();

                    // The message names the operator who owns the shift, which can differ from the
                    // operator that ended it.
                    await _realTimeEventsService.WriteAsync(new ShiftEndedEventMessage()
                    {
                        OperatorId = shift.OperatorId,
                        ShiftId = shift.Id
                    }, cancellationToken);
                }
            }

            return UpdateResult.Default;
        }

        /// <summary>
        /// Ends the operator's own active shift and throws NoActiveShift if there is none. EndAsync
        /// still takes the ending operator from the requirement service, not from the operatorId
        /// parameter.
        /// </summary>
        public async Task<UpdateResult> ActiveEndAsync(int operatorId, ShiftEndModel shiftEndModel, CancellationToken cancellationToken = default)
        {
            using (var dbContex = _dbContextProvider.GetDbNonProxyContext())
            {
                var shiftId = await ActiveGetRequiredAsync(operatorId, cancellationToken);

                await EndAsync(shiftId, shiftEndModel, cancellationToken);
            }

            return UpdateResult.Default;
        }

        /// <summary>
        /// Opens a shift for an operator on a register. A StartCash of 0 is accepted; only negative
        /// amounts are rejected.
        /// </summary>
        public async Task<CreateResult> StartAsync(int operatorId, ShiftStartModel model, CancellationToken cancellationToken = default)
        {
            if (model.StartCash < 0)
                throw new ArgumentOutOfRangeException(nameof(model.StartCash));

            var registerId = model.RegisterId;
            var startCash = model.StartCash;

            using (var dbContext = _dbContextProvider.GetDbNonProxyContext())
            {
                // The register must resolve through DemandFindAsync; the returned value is not
                // used.
                await dbContext.DemandFindAsync<Register, RegisterModel>(registerId, cancellationToken);

                var operatorin = await dbContext.DemandFindEntityAsync<UserOperator, OperatorModel>(operatorId, cancellationToken);

                var shiftOptions = operatorin.ShiftOptions;

                // An operator whose ShiftOptions is None cannot start a shift, and this check runs
                // before any fiscal printer call.
                if (shiftOptions == SharedLib.ShiftOption.None)
                    throw new ShiftException(ShiftExceptionErrorCode.UserHasNoOption);

                //ensure fiscal printer shift
                if (_financialOptions.CurrentValue.EnableFiscalPrinter)
                    await _fiscalPrinterService.ShiftEnsureOpenAsync(operatorId, dbContext, cancellationToken);

                // The two existence checks and the insert share one Serializable transaction. Both
                // an active shift for the operator and an active shift on the register raise
                // HasActiveOperator, so callers cannot tell the two cases apart by code.
                using (var tran = dbContext.Database.BeginTransaction(IsolationLevel.Serializable))
                {
                    //ensure no opened shift for operator
                    dbContext.IsEventsCached = true;
                    //check first operator active shifts
                    bool shiftForOperatorExists = await dbContext.Shifts
                                                                 .Where(x => x.IsActive && x.OperatorId == operatorId)
                                                                 .AnyAsync(cancellationToken);

                    if (shiftForOperatorExists)
                        throw new ShiftException(ShiftExceptionErrorCode.HasActiveOperator);
                    //register is open perevent double register open
                    bool shiftOnRegisterExists = await dbContext.Shifts
                                                                .Where(x => x.IsActive && x.RegisterId == registerId)
                                                                .AnyAsync(cancellationToken);

                    if (shiftOnRegisterExists)
                        throw new ShiftException(ShiftExceptionErrorCode.HasActiveOperator);

                    //start shift
                    var shiftEntity = new Shift()
                    {
                        OperatorId = operatorId,
                        RegisterId = registerId,
                        StartCash = startCash,
                        IsActive = true,
                        Start = DateTime.Now,
                    };

                    // The new shift's Id is available after SaveChangesAsync, which is why the
                    // event and the CreateResult read it only after the save. Start uses local
                    // time from DateTime.Now.
                    dbContext.Shifts.Add(shiftEntity);
                    await dbContext.SaveChangesAsync(cancellationToken);

                    tran.Commit();

                    dbContext.IsEventsCached = false;

                    dbContext.RaiseEventCache();

                    await _realTimeEventsService.WriteAsync(new ShiftStartedEventMessage()
                    {
                        OperatorId = operatorId,
                        ShiftId = shiftEntity.Id
                    }, cancellationToken);

                    // Returns the id of the shift just created, which callers can pass to the
                    // id-based lock, unlock and end methods.
                    return new CreateResult()
                    {
                        Id = shiftEntity.Id
                    };
                }
            }
        }

        /// <summary>
        /// Locks the operator's active shift, or throws NoActiveShift when there is none. The
        /// context opened here is not passed to LockAsync, which opens its own.
        /// </summary>
        public async Task<UpdateResult> ActiveLockAsync(int operatorId, CancellationToken cancellationToken = default)
        {
            using (var context = _dbContextProvider.GetDbNonProxyContext())
            {
                var shiftId = await ActiveGetRequiredAsync(operatorId, cancellationToken);
                await LockAsync(shiftId, cancellationToken);
            }
            return UpdateResult.Default;
        }

        /// <summary>
        /// Unlocks the operator's active shift in the same way as ActiveLockAsync does for locking.
        /// </summary>
        public async Task<UpdateResult> ActiveUnlockAsync(int operatorId, CancellationToken cancellationToken = default)
        {
            using (var dbContext = _dbContextProvider.GetDbNonProxyContext())
            {
                var shiftId = await ActiveGetRequiredAsync(operatorId, cancellationToken);
                await UnlockAsync(shiftId, cancellationToken);
            }
            return UpdateResult.Default;
        }

        /// <summary>
        /// Locking sets IsEnding to true on an active shift. It rejects a missing shift, an
        /// inactive shift and a shift already ending, in that order. Unlike start and end, this
        /// method does not use the event cache or the fiscal printer.
        /// </summary>
        public async Task<UpdateResult> LockAsync(int id, CancellationToken cancellationToken = default)
        {
            using (var dbContext = _dbContextProvider.GetDbNonProxyContext())
            {
                using (var tran = dbContext.Database.BeginTransaction(IsolationLevel.Serializable))
                {
                    //get shift
                    var shiftEntity = await dbContext.Shifts.Where(shiftEntity => shiftEntity.Id == id)
                                                            .SingleOrDefaultAsync(cancellationToken: cancellationToken);

                    if (shiftEntity == null)
                        throw new ShiftException(ShiftExceptionErrorCode.NotFound);

                    //be sure shift is active
                    if (!shiftEntity.IsActive)
                        throw new ShiftException(ShiftExceptionErrorCode.NotActive);

                    if (shiftEntity.IsEnding)
                        throw new ShiftException(ShiftExceptionErrorCode.Ending);

                    shiftEntity.IsEnding = true;
                    dbContext.Entry(shiftEntity).Property(shiftEntry => shiftEntry.IsEnding).IsModified = true;

                    await dbContext.SaveChangesAsync(cancellationToken);

                    tran.Commit();

                    // The locked message is written only after the commit succeeds, and it names
                    // the shift's owning operator.
                    await _realTimeEventsService.WriteAsync(new ShiftLockedEventMessage()
                    {
                        OperatorId = shiftEntity.OperatorId,
                        ShiftId = shiftEntity.Id
                    }, cancellationToken);
                }
            }

            return UpdateResult.Default;
        }

        /// <summary>
        /// Unlocking clears IsEnding. Because the NotEnding check comes before the active check, an
        /// ended shift (EndAsync resets IsEnding to false) reports NotEnding rather than NotActive.
        /// </summary>
        public async Task<UpdateResult> UnlockAsync(int id, CancellationToken cancellationToken = default)
        {
            using (var dbContext = _dbContextProvider.GetDbNonProxyContext())
            {
                using (var tran = dbContext.Database.BeginTransaction(IsolationLevel.Serializable))
                {
                    //get shift
                    var shiftEntity = await dbContext.Shifts.Where(shiftEntity => shiftEntity.Id == id)
                                                            .SingleOrDefaultAsync(cancellationToken: cancellationToken);

                    if (shiftEntity == null)
                        throw new ShiftException(ShiftExceptionErrorCode.NotFound);

                    if (!shiftEntity.IsEnding)
                        throw new ShiftException(ShiftExceptionErrorCode.NotEnding);

                    //be sure shift is active
                    if (!shiftEntity.IsActive)
                        throw new ShiftException(ShiftExceptionErrorCode.NotActive);

                    shiftEntity.IsEnding = false;
                    dbContext.Entry(shiftEntity).Property(shiftEntry => shiftEntry.IsEnding).IsModified = true;

                    await dbContext.SaveChangesAsync(cancellationToken);

                    tran.Commit();

                    await _realTimeEventsService.WriteAsync(new ShiftUnlockedEventMessage()
                    {
                        OperatorId = shiftEntity.OperatorId,
                        ShiftId = shiftEntity.Id
                    }, cancellationToken);
                }
            }
            return UpdateResult.Default;
        }

        #endregion
        #region ActiveShift
        /// <summary>
        /// Turns a missing active shift into a NoActiveShift exception, so callers always get an
        /// id.
        /// </summary>
        private async Task<int> ActiveGetRequiredAsync(int operatorId, CancellationToken cancellationToken = default)
        {
            var result = await ActiveGetAsync(operatorId, cancellationToken) ?? throw new ShiftException(ShiftExceptionErrorCode.NoActiveShift);

            return result;
        }

        /// <summary>
        /// Requires the operator to exist and then returns the id of that operator's active shift,
        /// or null when there is none. The cast to int? lets an empty result come back as null
        /// instead of 0. SingleOrDefaultAsync throws if the operator has more than one active
        /// shift.
        /// </summary>
        private async Task<int?> ActiveGetAsync(int operatorId, CancellationToken cancellationToken = default)
        {
            using (var cx = _dbContextProvider.GetDbNonProxyContext())
            {
                await cx.DemandFindAsync<UserOperator, OperatorModel>(operatorId, cancellationToken);

                return await cx.Shifts.Where(e => e.OperatorId == operatorId)
                                      .Where(e => e.IsActive)
                                      .Select(e => (int?)e.Id).SingleOrDefaultAsync(cancellationToken);


            }
        }

        /// <summary>
        /// Expected drawer figures for the operator's active shift; throws NoActiveShift when there
        /// is none.
        /// </summary>
        public async Task<ShiftExpectedModel?> ActiveExpectedAsync(int operatorId, CancellationToken cancellationToken = default)
        {
            var shiftId = await ActiveGetRequiredAsync(operatorId, cancellationToken);

            var expected = await ExpectedAsync(shiftId, cancellationToken);

            return expected;
        }
        #endregion
        #region Payment Drawer Operations

        /// <summary>
        /// Opens a context for the private overload; EndAsync also reaches the private overload
        /// through this method.
        /// </summary>
        public async Task<ShiftExpectedModel?> ExpectedAsync(int id, CancellationToken cancellationToken = default)
        {
            using (var dbContex = _dbContextProvider.GetDbNonProxyContext())
            {
                var result = await ExpectedAsync(id, dbContex, cancellationToken);

                return result;
            }
        }

        /// <summary>
        /// Builds per-method expected totals for a shift from payments, pay-ins, pay-outs and
        /// refunds, after first requiring the shift to exist.
        /// </summary>
        private async Task<ShiftExpectedModel?> ExpectedAsync(int id, DefaultDbContext dbContext, CancellationToken cancellationToken = default)
        {
            await dbContext.DemandFindEntityAsync<Shift, ShiftModel>(id, cancellationToken);

            //get payment methods,exclude credit usages
            var paymenteMethods = dbContext.PaymentMethods.Where(e => e.Id != -3)
                                                          .Where(e => e.Id != -4).AsQueryable();

            //payIns
            var payInsTotal = await dbContext.RegisterTransactions
                                               .Where(e => e.ShiftId == id)
                                               .Where(e => e.Type == RegisterTransactionType.PayIn)
                                               .GroupBy(transaction => transaction.Type)
                                               .Select(group => new
                                               {
                                                   Amount = group.Select(a => a.Amount).Sum(),
                                                   PaymentMethodId = -1,
                                                   Count = group.Count()
                                               })
                                               .SingleOrDefaultAsync(cancellationToken);

            // Pay-outs are read the same way as pay-ins, and the result is null when there are
            // none.
            var payOutsTotal = await dbContext.RegisterTransactions
                                               .Where(e => e.ShiftId == id)
                                               .Where(e => e.Type == RegisterTransactionType.PayOut)
                                                .GroupBy(transaction => transaction.Type)
                                               .Select(group => new
                                               {
                                                   Amount = group.Select(a => a.Amount).Sum(),
                                                   PaymentMethodId = -1,
                                                  Count = group.Count()
                                               }).SingleOrDefaultAsync(cancellationToken);




            //refunds
            var refunds = await dbContext.Refunds
                                               .Where(e => e.ShiftId == id)
                                               .GroupBy(refund => refund.RefundMethodId)
                                               .Select(refund => new
                                               {
                                                   PaymentMethodId = refund.Key,
                                                   Amount = refund.Select(a => a.Amount).Sum(),
                                                   Count = refund.Count(),
                                               })
                                               .ToDictionaryAsync(k => k.PaymentMethodId, cancellationToken);

            // Payments are grouped per method before the shift filter is applied inside each
            // group. A method with payments only in other shifts still yields a row with Amount 0
            // and Count 0. A method with no payments at all yields no row, so its refunds are
            // never applied.
            var paymentTransactions = await paymenteMethods.SelectMany(e => e.Payments)
                                         .GroupBy(e => e.PaymentMethodId)
                                         .Select(group =>
                                                new
                                                {
                                                    PaymentMethodId = group.Key,
                                                    Amount = group.Where(e => e.ShiftId == id).Select(a => a.Amount).Sum(),
                                                    Count = group.Where(e => e.ShiftId == id).Count()
                                                })
                                     .ToListAsync(cancellationToken);


            // Cash method -1 gains pay-ins minus pay-outs, and every method loses its refunds.
            // Counts always add, even for pay-outs and refunds. For example, payments of 200 (4),
            // pay-ins of 50 (1), pay-outs of 30 (2) and refunds of 10 (1) give an amount of 210
            // and a count of 8. Rows whose amount ends at 0 are then dropped. The sequence is lazy
            // and is recomputed over the in-memory list each time it is enumerated.
            var expected = paymentTransactions.Select(paymentTransactions =>
            {
                var amount = paymentTransactions.Amount;

                //cominbe add some cash values to cash payment method
                var count = paymentTransactions.Count;
                if (paymentTransactions.PaymentMethodId == -1)
                {
                    amount += (payInsTotal?.Amount ?? 0) - (payOutsTotal?.Amount ?? 0);

                    count += (payInsTotal?.Count ?? 0) + (payOutsTotal?.Count ?? 0);

                }//check for refunds
                if (refunds.TryGetValue(paymentTransactions.PaymentMethodId, out var refund))
                {
                    amount -= refund.Amount;

                    count += refund.Count;
                }


                return new ShiftExpectedTransactionModel()
                {
                    PaymentMethodId = paymentTransactions.PaymentMethodId,
                    Amount = amount,
                    Count = count
                };

            }).Where(e => e.Amount != 0);

            // Sums what remains after zero rows are dropped; for example, cash 210 and card 90
            // give an ExpectedTotal of 300.
            var expectedTotal = expected.Select(a => a.Amount).Sum();

            var result = new ShiftExpectedModel()
            {
                ExpectedTotal = expectedTotal,
                Exepected = expected
            };

            return result;
        }
        #endregion
    }
}
