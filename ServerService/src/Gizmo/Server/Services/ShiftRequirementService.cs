/*
 * Works out which cash register and which open shift the current operator is acting on, and
 * rejects the request with a ShiftException or EntityNotFoundException when that state cannot be
 * used. The register comes from the manager principal on the thread, then from a "register" claim
 * on the web or thread user, and last from the operator's own active shift row. ShiftEnsureAsync
 * builds on this: it reads the operator's shift option, checks that the register exists and is not
 * soft-deleted, finds the active shift that option allows and refuses one that is ending. Each
 * public method has one overload that takes the caller's DefaultDbContext and one that opens and
 * disposes its own.
 */
using Gizmo.Web.Hubs;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Microsoft.Extensions.Options;
using Serilog;
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using Gizmo.Server.Exceptions;

namespace Gizmo.Server.Services
{
    /// <summary>
    /// Resolves the register and open shift the current operator must work on, reading identity
    /// from the web request's user, else from the thread principal.
    /// </summary>
    [Register(typeof(IShiftRequirementService))]
    public sealed class ShiftRequirementService : IShiftRequirementService
    {
        /// <summary>
        /// Used only by the overloads that take no context; each of those opens its own non-proxy
        /// context and disposes it once the awaited call has finished.
        /// </summary>
        private readonly IGizmoDbContextProviderConcrete _dbContextProvider;

        public ShiftRequirementService(
            IGizmoDbContextProviderConcrete dbContextProvider
            )
        {
            _dbContextProvider = dbContextProvider;
        }

        private static ManagerDispatcherPrincipal? CurrentManagerPrincipal => Thread.CurrentPrincipal as ManagerDispatcherPrincipal;

        public int? CurrentThreadOperatorId => Gizmo.DAL.Extenstions.GetCurrentOperatorId();

        /// <summary>
        /// The identity of the current web request wins; the thread principal is used only when
        /// there is no HTTP-context identity, and only if it is a ClaimsPrincipal.
        /// </summary>
        public ClaimsPrincipal? User => ServerService.HttpContextIdentityProvider.Current?.CurrentPrincipal ?? Thread.CurrentPrincipal as ClaimsPrincipal;

        /// <summary>
        /// Gets id of current thraed operator id.
        /// </summary>
        /// <returns>Operator id.</returns>
        /// <exception cref="ShiftException">See <see cref="ShiftExceptionErrorCode.OperatorIdNotDefined">Operator id is not defined</see>.</exception>
        public int ShiftOperatorEnsure()
        {
            // A missing operator id fails here, so the return below never falls back to the
            // default of 0.
            _ = CurrentThreadOperatorId ?? throw new ShiftException(ShiftExceptionErrorCode.OperatorIdNotDefined);

            return CurrentThreadOperatorId.GetValueOrDefault();
        }

        public async Task<int> ShiftRegisterCurrentEnsureAsync(CancellationToken cancellationToken = default)
        {
            using (var dbContext = _dbContextProvider.GetDbNonProxyContext())
            {
                return await ShiftRegisterCurrentEnsureAsync(dbContext, cancellationToken);
            }
        }

        /// <summary>
        /// Получает идентификатор активной кассы.
        /// </summary>
        /// <returns>Идентификатор активной кассы.</returns>
        /// <exception cref="ShiftException">Активная касса не определена, обратиться в тех поддержку для приграмный настрйоки кассы.</exception>
        public async Task<int> ShiftRegisterCurrentEnsureAsync(DefaultDbContext dbContext, CancellationToken cancellationToken = default)
        {
            int? registerId = await ShiftRegisterCurrentAsync(dbContext, cancellationToken);

            return registerId ?? throw new ShiftException(ShiftExceptionErrorCode.RegisterCurrentIdNotDefined);
        }

        public async Task<int?> ShiftRegisterCurrentAsync(CancellationToken cancellationToken = default)
        {
            using (var dbContex = _dbContextProvider.GetDbNonProxyContext())
            {
                return await ShiftRegisterCurrentAsync(dbContex, cancellationToken);
            }
        }

        public async Task<int?> ShiftRegisterCurrentAsync(DefaultDbContext dbContext, CancellationToken cancellationToken = default)
        {
            // Resolution order: the manager principal's RegisterId, then the "register" claim,
            // then the database. A claim of "7" yields 7, while a claim of "abc" fails to parse
            // and falls through to the shift lookup.
            if (CurrentManagerPrincipal?.RegisterId is var registerId && registerId != null)
            {
                return registerId.Value;
            }
            else if (User?.FindFirst("register") is { } claimRegister && int.TryParse(claimRegister.Value, out int parsedRegisterId))
            {
                return parsedRegisterId;
            }
            else
            {
                // Reached only when neither the principal nor a claim names a register, so an
                // operator id is required only on this path.
                int operatorId = ShiftOperatorEnsure();

                // Returns null when the operator has no active shift. SingleOrDefaultAsync throws
                // if the operator has more than one active shift.
                return await dbContext.Shifts
                    .Where(e => e.OperatorId == operatorId)
                    .Where(e => e.IsActive)
                    .Select(e => (int?)e.RegisterId)
                    .SingleOrDefaultAsync(cancellationToken);
            }
        }

        public async Task<(int RegisterId, int? ShiftId)> ShiftEnsureAsync(CancellationToken cancellationToken = default)
        {
            using (var dbContext = _dbContextProvider.GetDbNonProxyContext())
            {
                return await ShiftEnsureAsync(dbContext, cancellationToken);
            }
        }

        public async Task<(int RegisterId, int? ShiftId)> ShiftEnsureAsync(
            DefaultDbContext dbContext,
            CancellationToken cancellationToken = default
            )
        {
            int? currentShiftId;
            // The order matters: the operator, then its shift option, then the register and its
            // deleted flag, then the shift lookup for that option, and last the ending check.
            int operatorId = ShiftOperatorEnsure();
            // The cast to a nullable option makes a missing operator come back as null, so it
            // raises EntityNotFoundException instead of yielding the enum's default value.
            SharedLib.ShiftOption shiftOption = await dbContext.UsersOperator
                .Where(userOperator => userOperator.Id == operatorId)
                .Select(userOperator => (SharedLib.ShiftOption?)userOperator.ShiftOptions)
                .SingleOrDefaultAsync(cancellationToken) ?? throw new EntityNotFoundException(operatorId, typeof(OperatorModel));
            int registerId = await ShiftRegisterCurrentEnsureAsync(dbContext, cancellationToken);
            // The nullable cast tells a missing register (null, which throws) apart from one that
            // exists and is simply not deleted (false).
            bool? isRegisterDeleted = await dbContext.Registers
                .Where(register => register.Id == registerId)
                .Select(register => (bool?)register.IsDeleted)
                .SingleOrDefaultAsync(cancellationToken) ?? throw new EntityNotFoundException(registerId, typeof(RegisterModel));

            // A soft-deleted register is refused before any shift is looked up.
            if (isRegisterDeleted ?? false)
            {
                throw new ShiftException(ShiftExceptionErrorCode.UnableUseSoftDeletedRegister);
            }

            switch (shiftOption)
            {
                // Shift is required, for this user must be open shift.
                case SharedLib.ShiftOption.SingleUserManyShifts:
                    {
                        // Open [shift n user n register] y?
                        currentShiftId = await dbContext.Shifts
                            .AsNoTracking()
                            .Where(x => x.OperatorId == operatorId && x.RegisterId == registerId && x.IsActive)
                            .Select(x => (int?)x.Id)
                            .FirstOrDefaultAsync(cancellationToken);

                        // Under this option the operator must have an active shift on this very
                        // register.
                        if (currentShiftId == null)
                        {
                            throw new ShiftException(ShiftExceptionErrorCode.UserOperatorHasNotOpenSift);
                        }

                        // Even with their own shift open, the operator is refused if any other
                        // operator also has an active shift on the same register.
                        if (await dbContext.Shifts
                            .AsNoTracking()
                            .Where(x => x.OperatorId != operatorId && x.RegisterId == registerId && x.IsActive)
                            .AnyAsync(cancellationToken))
                        {
                            throw new ShiftException(ShiftExceptionErrorCode.OtherUserOperatorHasOpenSift);
                        }

                        break;
                    }
                // Here any active shift on the register counts, whoever opened it, and finding
                // none is allowed, so ShiftId may come back null. Two or more active shifts on the
                // register make SingleOrDefaultAsync throw.
                case SharedLib.ShiftOption.None:
                case SharedLib.ShiftOption.SingleUserSingleShift:
                    {
                        // Open [shift n - user 1 - register 1]
                        currentShiftId = await dbContext.Shifts
                            .AsNoTracking()
                            .Where(x => x.RegisterId == registerId && x.IsActive)
                            .Select(x => (int?)x.Id)
                            .
                            SingleOrDefaultAsync(cancellationToken);
                        break;
                    }
                default:
                    {
                        // Any option value outside the three handled cases is rejected.
                        throw new ArgumentException(nameof(shiftOption));
                    }
            }


            // The ending check runs only when a shift was found. If the row disappears between the
            // two queries, EntityNotFoundException is thrown.
            if (currentShiftId != null)
            {
                if (await dbContext.Shifts
                    .Where(shift => shift.Id == currentShiftId)
                    .Select(shift => (bool?)shift.IsEnding)
                    .SingleOrDefaultAsync(cancellationToken) ?? throw new EntityNotFoundException((int)currentShiftId, typeof(ShiftModel)))
                {
                    throw new ShiftException(ShiftExceptionErrorCode.UnableUseEndingShift);
                }
            }

            // RegisterId is always set here. ShiftId is null only under None or
            // SingleUserSingleShift when no shift is open.
            return new(registerId, currentShiftId);
        }
    }
}
