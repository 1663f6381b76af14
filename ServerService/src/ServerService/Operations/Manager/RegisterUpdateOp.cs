/*
 * Implements the manager-side commands for the cash register, shifts, sales and user reports,
 * license reservations, wake-on-LAN and assets. Each Execute reads positional parameters starting
 * at index 1 and makes one call, on Service or, for wake-on-LAN, on NetLib.NetTool.Wake. It then
 * finishes through RaiseCompleted, RaiseCompletedWithParam or RaiseInvalidParams, and any
 * exception inside the try goes to RaiseFailed. Missing optional inputs are replaced by null or
 * Filter.Default before the call, while missing required ids stop the op early. Some ops raise
 * RaiseStarted before reading their parameters.
 */
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System.Linq.Expressions;

namespace ServerService.Operations.Manager
{
    [ProtoSerialize]
    internal class RegisterUpdateOp : ManagerOpBase
    {
        public RegisterUpdateOp(IDispatcherCommand cmd) : base(cmd) { }
        /// <summary>
        /// The Register at index 1 is read with GetParameterAt and has no invalid-params branch.
        /// The same instance handed to RegisterUpdate is echoed back to the caller; it is not a
        /// value returned by the service.
        /// </summary>
        public override void Execute()
        {
            try
            {
                this.RaiseStarted();
                var o = this.GetParameterAt<Register>(1);
                this.Service.RegisterUpdate(o);
                this.RaiseCompletedWithParam(o);
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }

    [ProtoSerialize]
    internal class RegisterGetCurrent : ManagerOpBase
    {
        public RegisterGetCurrent(IDispatcherCommand cmd) : base(cmd) { }
        /// <summary>
        /// Takes no parameters. Whatever RegisterGetCurrent returns is passed straight to
        /// RaiseCompletedWithParam.
        /// </summary>
        public override void Execute()
        {
            try
            {
                var o = this.Service.RegisterGetCurrent();
                this.RaiseCompletedWithParam(o);
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }

    [ProtoSerialize]
    internal class ShiftStartOp : ManagerOpBase
    {
        public ShiftStartOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // The register close sum at index 1 is required and is read without the Try form.
                // The computer user id at index 2 is optional and is read as int?, so an absent id
                // leaves comptuerUserId null.
                var registerCloseSum = this.GetParameterAt<decimal>(1);
                int? comptuerUserId = null;
                if (TryGetParameterAt<int?>(2, out var pComptuerUserId))
                    comptuerUserId = pComptuerUserId;

                // The overload depends on whether a user id arrived. Parameters (150.00, 7) call
                // ShiftStart(7, 150.00), while (150.00) alone calls ShiftStart(150.00); the sum is
                // the last argument in both.
                var o = comptuerUserId != null ?
                    this.Service.ShiftStart(comptuerUserId.Value, registerCloseSum) :
                    this.Service.ShiftStart(registerCloseSum);

                this.RaiseCompletedWithParam(o);
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }

    internal class ShiftEndOp : ManagerOpBase
    {
        public ShiftEndOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // Both inputs are optional: shift counts at index 1 and a shift id at index 2.
                // Each one is left null when TryGetParameterAt fails.
                IEnumerable<ShiftCount>? shiftCounts = null;
                if (TryGetParameterAt<IEnumerable<ShiftCount>>(1, out var pShiftCounts))
                    shiftCounts = pShiftCounts;

                int? shiftId = null;
                if (TryGetParameterAt<int?>(2, out var pShiftId))
                    shiftId = pShiftId;

                // With an id present, for example (counts, 42), the call is ShiftEnd(42, counts);
                // without one, the single-argument overload is used. In both cases counts may be
                // null, and the reply carries no value.
                if (shiftId != null)
                    this.Service.ShiftEnd(shiftId.Value, shiftCounts);
                else
                    this.Service.ShiftEnd(shiftCounts);

                this.RaiseCompleted();
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }

    [ProtoSerialize]
    internal class ShiftInfoGetOp : ManagerOpBase
    {
        public ShiftInfoGetOp(IDispatcherCommand cmd) : base(cmd) { }
        public override void Execute()
        {
            try
            {
                this.RaiseStarted();
                // When no filter list is supplied, Filter.Default is passed. ShiftSummaryGet and
                // ShiftReportGet below pass null in the same situation.
                if (!TryGetParameterAt<IEnumerable<Filter>>(1, out var filters))
                    filters = Filter.Default;

                var o = this.Service.ShiftInfoGet(filters);
                this.RaiseCompletedWithParam(o);
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }

    [ProtoSerialize]
    internal class ShiftGetActiveRegsiter : ManagerOpBase
    {
        public ShiftGetActiveRegsiter(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // Differs from ShiftGetActive below only in calling GetActiveRegisterShift instead
                // of GetActiveShift. Neither op reads parameters.
                var o = this.Service.GetActiveRegisterShift();
                this.RaiseCompletedWithParam(o);
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }

    [ProtoSerialize]
    internal class ShiftGetActive : ManagerOpBase
    {
        public ShiftGetActive(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                var o = this.Service.GetActiveShift();
                this.RaiseCompletedWithParam(o);
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }

    [ProtoSerialize]
    internal class ShiftLockOp : ManagerOpBase
    {
        public ShiftLockOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // The shift id at index 1 is required. When it is missing, the op reports the
                // parameter name and returns before ShiftLock runs.
                if (!TryGetParameterAt<int>(1, out int shiftId))
                {
                    this.RaiseInvalidParams(nameof(shiftId));
                    return;
                }

                this.Service.ShiftLock(shiftId);
                this.RaiseCompleted();
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }

    [ProtoSerialize]
    internal class ShiftUnLockOp : ManagerOpBase
    {
        public ShiftUnLockOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // Same guard as ShiftLockOp. A successful unlock replies with no value.
                if (!TryGetParameterAt<int>(1, out int shiftId))
                {
                    this.RaiseInvalidParams(nameof(shiftId));
                    return;
                }

                this.Service.ShiftUnLock(shiftId);
                this.RaiseCompleted();
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }

    [ProtoSerialize]
    internal class ShiftSummaryGet : ManagerOpBase
    {
        public ShiftSummaryGet(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // Index 1 is read two ways. An int there selects the single-shift overload and
                // returns early, so 42 yields ShiftSummaryGet(42). Otherwise the same index is
                // tried as a filter list, and if that also fails, null is passed to the list
                // overload.
                if (TryGetParameterAt<int>(1, out var shiftId))
                {
                    var o = this.Service.ShiftSummaryGet(shiftId);
                    this.RaiseCompletedWithParam(o);
                    return;
                }

                if (!TryGetParameterAt<IEnumerable<Filter>>(1, out var filters))
                    filters = null;

                var shiftReports = this.Service.ShiftSummaryGet(filters);

                this.RaiseCompletedWithParam(shiftReports);
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }

    [ProtoSerialize]
    internal class ShiftReportGet : ManagerOpBase
    {
        public ShiftReportGet(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                if (!TryGetParameterAt<IEnumerable<Filter>>(1, out var filters))
                    filters = null;

                // A missing filter list becomes null here, not Filter.Default.
                var shiftReports = this.Service.ShiftReportGet(filters);
                this.RaiseCompletedWithParam(shiftReports);
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }

    [ProtoSerialize]
    internal class SaleSummaryReportGetOp : ManagerOpBase
    {
        public SaleSummaryReportGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // All four inputs are optional and positional: date from at 1, date to at 2,
                // computer user id at 3 and game detail id at 4. Each one TryGetParameterAt cannot
                // supply becomes null, so a command carrying only two dates calls the service with
                // (from, to, null, null).
                if (!TryGetParameterAt<DateTime?>(1, out var dateFrom))
                    dateFrom = null;

                if (!TryGetParameterAt<DateTime?>(2, out var dateTo))
                    dateTo = null;

                if (!TryGetParameterAt<int?>(3, out var computerUserId))
                    computerUserId = null;

                if (!TryGetParameterAt<int?>(4, out var gameDetailId))
                    gameDetailId = null;

                var o = this.Service.SaleSummaryReportGet(dateFrom, dateTo, computerUserId, gameDetailId);

                this.RaiseCompletedWithParam(o);
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }

    [ProtoSerialize]
    internal class SaleReportGetOp : ManagerOpBase
    {
        public SaleReportGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // Uses the same four optional positions and null fallbacks as
                // SaleSummaryReportGetOp; only the service method differs.
                if (!TryGetParameterAt<DateTime?>(1, out var dateFrom))
                    dateFrom = null;

                if (!TryGetParameterAt<DateTime?>(2, out var dateTo))
                    dateTo = null;

                if (!TryGetParameterAt<int?>(3, out var computerUserId))
                    computerUserId = null;

                if (!TryGetParameterAt<int?>(4, out var gameDetailId))
                    gameDetailId = null;

                var o = this.Service.SaleReportGet(dateFrom, dateTo, computerUserId, gameDetailId);

                this.RaiseCompletedWithParam(o);
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }

    internal class LicenseReservationGetOp : ManagerOpBase
    {
        public LicenseReservationGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // Takes no parameters. The result goes out through RaiseCompleted rather than
                // RaiseCompletedWithParam, as in the device ops.
                var data = this.Service.LicenseReservationGet();
                this.RaiseCompleted(data);
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }

    [ProtoSerialize]
    internal class UserGeneralReportGetOp : ManagerOpBase
    {
        public UserGeneralReportGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // The user id at index 1 is required. Without it, the op stops with the parameter
                // name and the report is never requested.
                if (!TryGetParameterAt<int>(1, out var userId))
                {
                    this.RaiseInvalidParams(nameof(userId));
                    return;
                }

                var data = this.Service.UserGeneralReportGet(userId);

                this.RaiseCompletedWithParam(data);
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }

    internal class WakeOnLanOp : ManagerOpBase
    {
        public WakeOnLanOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // The string at index 1 goes unchanged to NetLib.NetTool.Wake, and Wake's return
                // value becomes the completed result. This op is the only one here that does not
                // use Service.
                if (TryGetParameterAt<string>(1, out string? macAddress))
                {
                    var res = NetLib.NetTool.Wake(macAddress);
                    this.RaiseCompleted(res);
                }
                else
                {
                    this.RaiseInvalidParams(macAddress);
                }
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }

    [ProtoSerialize]
    internal class AssetTypeGetOp : ManagerOpBase
    {
        public AssetTypeGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // Filter.Default replaces an absent filter list, as in AssetGetOp and
                // AssetTransactionGetOp.
                if (!TryGetParameterAt<IEnumerable<Filter>>(1, out var filters))
                    filters = Filter.Default;

                var o = this.Service.AssetTypeGet(filters);
                this.RaiseCompletedWithParam(o);
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }

    [ProtoSerialize]
    internal class AssetTypeAddOp : ManagerOpBase
    {
        public AssetTypeAddOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // The reply is the same AssetType object that was handed to AssetTypeAdd, not a
                // value returned by the service.
                if (TryGetParameterAt<AssetType>(1, out var entity))
                {
                    this.Service.AssetTypeAdd(entity);
                    this.RaiseCompletedWithParam(entity);
                }
                else
                {
                    this.RaiseInvalidParams(entity);
                }
            }
            catch (Exception exc)
            {
                this.RaiseFailed(exc);
            }
        }
    }

    [ProtoSerialize]
    internal class AssetTypeUpdateOp : ManagerOpBase
    {
        public AssetTypeUpdateOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // Index 1 may hold either one AssetType or a collection. The single form is tried
                // first, then IEnumerable<AssetType>, and the reply echoes whichever was updated.
                // The op is rejected only when neither form can be read.
                if (TryGetParameterAt<AssetType>(1, out var entity))
                {
                    this.Service.AssetTypeUpdate(entity);
                    this.RaiseCompletedWithParam(entity);
                }
                else if (TryGetParameterAt<IEnumerable<AssetType>>(1, out var entities))
                {
                    this.Service.AssetTypeUpdate(entities);
                    this.RaiseCompletedWithParam(entities);
                }
                else
                {
                    this.RaiseInvalidParams(nameof(entity));
                }
            }
            catch (Exception exc)
            {
                this.RaiseFailed(exc);
            }
        }
    }

    internal class AssetTypeRemoveOp : ManagerOpBase
    {
        public AssetTypeRemoveOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // The asset type id at index 1 is the only input, and a successful removal replies
                // with no value.
                if (TryGetParameterAt<int>(1, out var entityId))
                {
                    this.Service.AssetTypeRemove(entityId);
                    this.RaiseCompleted();
                }
                else
                {
                    this.RaiseInvalidParams(entityId);
                }
            }
            catch (Exception exc)
            {
                this.RaiseFailed(exc);
            }
        }
    }

    [ProtoSerialize]
    internal class AssetGetOp : ManagerOpBase
    {
        public AssetGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                if (!TryGetParameterAt<IEnumerable<Filter>>(1, out var filters))
                    filters = Filter.Default;

                var o = this.Service.AssetGet(filters);
                this.RaiseCompletedWithParam(o);
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }

    [ProtoSerialize]
    internal class AssetAddOp : ManagerOpBase
    {
        public AssetAddOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // As with AssetTypeAddOp, the reply is the Asset object given to AssetAdd.
                if (TryGetParameterAt<Asset>(1, out var entity))
                {
                    this.Service.AssetAdd(entity);
                    this.RaiseCompletedWithParam(entity);
                }
                else
                {
                    this.RaiseInvalidParams(entity);
                }
            }
            catch (Exception exc)
            {
                this.RaiseFailed(exc);
            }
        }
    }

    [ProtoSerialize]
    internal class AssetUpdateOp : ManagerOpBase
    {
        public AssetUpdateOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // Unlike AssetTypeUpdateOp, only a single Asset is accepted; no collection is
                // tried at index 1.
                if (TryGetParameterAt<Asset>(1, out var entity))
                {
                    this.Service.AssetUpdate(entity);
                    this.RaiseCompletedWithParam(entity);
                }
                else
                {
                    this.RaiseInvalidParams(nameof(entity));
                }
            }
            catch (Exception exc)
            {
                this.RaiseFailed(exc);
            }
        }
    }

    internal class AssetRemoveOp : ManagerOpBase
    {
        public AssetRemoveOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // Index 1 holds the id of the asset to remove, and the reply carries no value.
                if (TryGetParameterAt<int>(1, out var entity))
                {
                    this.Service.AssetRemove(entity);
                    this.RaiseCompleted();
                }
                else
                {
                    this.RaiseInvalidParams(entity);
                }
            }
            catch (Exception exc)
            {
                this.RaiseFailed(exc);
            }
        }
    }

    internal class AssetCheckOutOp : ManagerOpBase
    {
        public AssetCheckOutOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // The asset id at index 1 and the user id at index 2 are both required and checked
                // in that order. A missing asset id is reported before the user id is read, and
                // AssetCheckOut runs only when both were read.
                if (!TryGetParameterAt<int>(1, out var assetId))
                {
                    this.RaiseInvalidParams(assetId);
                    return;
                }

                if (!TryGetParameterAt<int>(2, out var userId))
                {
                    this.RaiseInvalidParams(userId);
                    return;
                }

                this.Service.AssetCheckOut(assetId, userId);
                this.RaiseCompleted();
            }
            catch (Exception exc)
            {
                this.RaiseFailed(exc);
            }
        }
    }

    internal class AssetCheckInOp : ManagerOpBase
    {
        public AssetCheckInOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // Check-in needs only the asset id at index 1. AssetCheckInByUserOp below takes a
                // computer user id at the same index instead.
                if (TryGetParameterAt<int>(1, out var entity))
                {
                    this.Service.AssetCheckIn(entity);
                    this.RaiseCompleted();
                }
                else
                {
                    this.RaiseInvalidParams(entity);
                }
            }
            catch (Exception exc)
            {
                this.RaiseFailed(exc);
            }
        }
    }

    internal class AssetCheckInByUserOp : ManagerOpBase
    {
        public AssetCheckInByUserOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                if (TryGetParameterAt<int>(1, out var computerUserId))
                {
                    this.Service.AssetCheckInByUser(computerUserId);
                    this.RaiseCompleted();
                }
                else
                {
                    this.RaiseInvalidParams(computerUserId);
                }
            }
            catch (Exception exc)
            {
                this.RaiseFailed(exc);
            }
        }
    }

    [ProtoSerialize]
    internal class AssetInfoGetOp : ManagerOpBase
    {
        public AssetInfoGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // The asset id is optional. When it is absent, null is passed to AssetInfoGet and
                // the service decides the scope of the result.
                if (!TryGetParameterAt<int?>(1, out int? assetId))
                    assetId = null;

                var o = this.Service.AssetInfoGet(assetId);
                this.RaiseCompletedWithParam(o);
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }

    [ProtoSerialize]
    internal class AssetCheckoutInfoGetOp : ManagerOpBase
    {
        public AssetCheckoutInfoGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                var o = this.Service.AssetCheckoutInfoGet();
                this.RaiseCompletedWithParam(o);
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }

    [ProtoSerialize]
    internal class AssetTransactionGetOp : ManagerOpBase
    {
        public AssetTransactionGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // An absent filter list becomes Filter.Default before the transaction query.
                if (!TryGetParameterAt<IEnumerable<Filter>>(1, out var filters))
                    filters = Filter.Default;

                var o = this.Service.AssetTransactionGet(filters);
                this.RaiseCompletedWithParam(o);
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }
}
