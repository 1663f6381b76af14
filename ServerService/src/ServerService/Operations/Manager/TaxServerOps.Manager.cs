/*
 * Create, read, update and delete operations for tax entries. Each reads its arguments by position
 * from the dispatcher command, calls the matching Service method and raises completed, and any
 * exception thrown inside Execute goes to RaiseFailed. The add operation answers with the new Id,
 * and the update operation accepts either one Tax or a collection.
 */
using Gizmo.DAL.Entities;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System;
using System.Collections.Generic;

namespace ServerService.Operations.Manager
{
    [ProtoSerialize]
    class TaxGetOp : ManagerOpBase
    {
        public TaxGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();
                // TaxGet is called with no arguments, and its whole result is returned.
                var items = Service.TaxGet();
                RaiseCompletedWithParam(items);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    class TaxAddOp : ManagerOpBase
    {
        public TaxAddOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                var value = GetParameterAt<Tax>(1);

                Service.TaxAdd(value);

                // The Id is read from the instance only after TaxAdd has run, so any value the
                // call assigns reaches the caller. A null value ends in RaiseFailed.
                RaiseCompleted(value.Id);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    class TaxUpdateOp : ManagerOpBase
    {
        public TaxUpdateOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                // The single Tax form is tried first and completes with no value. The collection
                // form completes with the list. If neither form matches, invalid parameters are
                // reported and no update happens.
                if(TryGetParameterAt<Tax>(1,out var value))
                    Service.TaxUpdate(value);
                else if(TryGetParameterAt<IEnumerable<Tax>>(1,out var list))
                {
                    Service.TaxUpdate(list);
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
    class TaxRemoveOp : ManagerOpBase
    {
        public TaxRemoveOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                var id = GetParameterAt<int>(1);

                // The id at index 1 goes to TaxRemove, and completion carries no value.
                Service.TaxRemove(id);

                RaiseCompleted();
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
}
