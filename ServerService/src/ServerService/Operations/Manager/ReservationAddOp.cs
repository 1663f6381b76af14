/*
 * Carries reservation commands from the dispatcher to the service: add, update, status change, and
 * reading one or many reservations. The asynchronous service calls are waited on with
 * GetAwaiter().GetResult(). Execute therefore returns only after the task finishes, and a task
 * failure is rethrown unwrapped into the catch that calls RaiseFailed. Add and update reply with
 * the Reservation instance they were given, not with a value from the service.
 */
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager
{
    [ProtoSerialize]
    internal class ReservationAddOp : ManagerOpBase
    {
        public ReservationAddOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                if (this.TryGetParameterAt<Reservation>(1, out var data))
                {
                    var task = this.Service.ReservationAddAsync(data);
                    task.ConfigureAwait(false).GetAwaiter().GetResult();
                    // Add replies through RaiseCompleted, while ReservationUpdateOp replies
                    // through RaiseCompletedWithParam. Both send back the Reservation instance
                    // they received.
                    this.RaiseCompleted(data);
                }
                else
                {
                    this.RaiseInvalidParams(data);
                }
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }

    [ProtoSerialize]
    internal class ReservationStatusSetOp : ManagerOpBase
    {
        public ReservationStatusSetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                this.RaiseStarted();
                // The reservation id at index 1 and the new status at index 2 are read with
                // GetParameterAt and no invalid-params branch. Any exception from reading them
                // lands in RaiseFailed after RaiseStarted has been raised.
                var reservationId = this.GetParameterAt<int>(1);
                var reservationReservedStatus = this.GetParameterAt<ReservationStatus>(2);

                var task = this.Service.ReservationStatusSetAsync(reservationId, reservationReservedStatus);
                task.ConfigureAwait(false).GetAwaiter().GetResult();

                this.RaiseCompleted();
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }

    [ProtoSerialize]
    internal class ReservationInfoGetOp : ManagerOpBase
    {
        public ReservationInfoGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // An absent filter becomes null and is passed to ReservationInfoGetEx as is.
                if (!TryGetParameterAt<ReservationFilter>(1, out var reservationfilter))
                    reservationfilter = null;

                var data = this.Service.ReservationInfoGetEx(reservationfilter);
                this.RaiseCompletedWithParam(data);
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }

    [ProtoSerialize]
    internal class ReservationGetOp : ManagerOpBase
    {
        public ReservationGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // The id at index 1 is read as int?, and its Value is passed to the lookup. The
                // result goes back through RaiseCompletedWithParam.
                if (TryGetParameterAt<int?>(1, out var reservationId))
                {
                    var data = this.Service.ReservationInfoGetByIdAsync(reservationId.Value).ConfigureAwait(false).GetAwaiter().GetResult();
                    this.RaiseCompletedWithParam(data);
                }
                else
                {
                    this.RaiseInvalidParams();
                }
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }

    [ProtoSerialize]
    internal class ReservationUpdateOp : ManagerOpBase
    {
        public ReservationUpdateOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                if (this.TryGetParameterAt<Reservation>(1, out var data))
                {
                    var task = this.Service.ReservationUpdateAsync(data);
                    task.ConfigureAwait(false).GetAwaiter().GetResult();
                    this.RaiseCompletedWithParam(data);
                }
                else
                {
                    this.RaiseInvalidParams(data);
                }
            }
            catch (Exception ex)
            {
                this.RaiseFailed(ex);
            }
        }
    }
}
