/*
 * Create, read, update and delete operations for payment methods, following the same path as the
 * other manager operations. Each reads its arguments by position from the dispatcher command,
 * calls one Service method and raises completed, and any exception inside Execute goes to
 * RaiseFailed. Update takes either one payment method or a collection, and the two shapes are
 * answered differently.
 */
using Gizmo.DAL.Entities;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System;
using System.Collections.Generic;

namespace ServerService.Operations.Manager
{
    [ProtoSerialize]
    class PaymentMethodGetOp : ManagerOpBase
    {
        public PaymentMethodGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();
                var items = Service.PaymentMethodGet();
                // The full set returned by PaymentMethodGet is sent back without any filtering
                // here.
                RaiseCompletedWithParam(items);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    class PaymentMethodAddOp : ManagerOpBase
    {
        public PaymentMethodAddOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                var value = GetParameterAt<PaymentMethod>(1);

                Service.PaymentMethodAdd(value);

                // The Id is taken from the instance after PaymentMethodAdd has run, so any value
                // the call assigned is what the caller receives. A null value ends in RaiseFailed.
                RaiseCompleted(value.Id);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    [ProtoSerialize]
    class PaymentMethodUpdateOp : ManagerOpBase
    {
        public PaymentMethodUpdateOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                // The single PaymentMethod form is checked first. The collection form completes
                // with the list itself, while the single form falls through to a completion with
                // no value. If neither form fits, RaiseInvalidParams is called.
                if(TryGetParameterAt<PaymentMethod>(1, out var value))
                    Service.PaymentMethodUpdate(value);
                else if(TryGetParameterAt<IEnumerable<PaymentMethod>>(1, out var list))
                {
                    Service.PaymentMethodUpdate(list);
                    RaiseCompleted(list);
                    return;
                }
                else
                {
                    RaiseInvalidParams();
                    return;
                }

                RaiseCompleted();
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    class PaymentMethodRemoveOp : ManagerOpBase
    {
        public PaymentMethodRemoveOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                var id = GetParameterAt<int>(1);

                // The id at index 1 is handed to PaymentMethodRemove, and completion carries no
                // value.
                Service.PaymentMethodRemove(id);

                RaiseCompleted();
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
}
