/*
 * Create, read, update and delete operations for monetary units. Each unpacks arguments from the
 * dispatcher command, calls the matching Service method and raises completed. Any exception thrown
 * inside Execute goes to RaiseFailed. The add operation answers with the Id, and the update
 * operation accepts either a single unit or a collection at index 1.
 */
using Gizmo.DAL.Entities;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System;
using System.Collections.Generic;

namespace ServerService.Operations.Manager
{
    [ProtoSerialize]
    class MonetaryUnitGetOp : ManagerOpBase
    {
        public MonetaryUnitGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();
                var items = Service.MonetaryUnitGet();
                RaiseCompletedWithParam(items);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    class MonetaryUnitAddOp : ManagerOpBase
    {
        public MonetaryUnitAddOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                var value = GetParameterAt<MonetaryUnit>(1);

                Service.MonetaryUnitAdd(value);

                // Id is read only after MonetaryUnitAdd returns, so the caller gets whatever Id
                // the instance holds after the service call. A null value ends in RaiseFailed,
                // because reading Id on it would throw.
                RaiseCompleted(value.Id);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    class MonetaryUnitUpdateOp : ManagerOpBase
    {
        public MonetaryUnitUpdateOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                // A single unit is tried before a collection. The single path completes with no
                // value and the list path echoes the list back. If neither form matches, invalid
                // parameters are reported and nothing is updated.
                if (TryGetParameterAt<MonetaryUnit>(1, out var value))
                    Service.MonetaryUnitUpdate(value);
                else if(TryGetParameterAt<IEnumerable<MonetaryUnit>>(1, out var list))
                {
                    Service.MonetaryUnitUpdate(list);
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
    class MonetaryUnitRemoveOp : ManagerOpBase
    {
        public MonetaryUnitRemoveOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                var id = GetParameterAt<int>(1);

                // The id from index 1 goes to MonetaryUnitRemove unchanged, and the operation
                // completes with no value.
                Service.MonetaryUnitRemove(id);

                RaiseCompleted();
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
}
