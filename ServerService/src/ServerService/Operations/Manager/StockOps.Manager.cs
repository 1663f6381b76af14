/*
 * Stock queries for the manager: transactions by filter, stock entries by id or by filter, and the
 * logical amount for one item. Each Execute reads its arguments from the dispatcher command, calls
 * the Service and returns the result unchanged. Any exception is sent to RaiseFailed.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ServerService.Operations.Manager
{
    [ProtoSerialize]
    class StockTransactionGetOp : ManagerOpBase
    {
        public StockTransactionGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                // Filter.Default is the fallback for the filter list at index 1.
                var filters = GetParameterAt<IEnumerable<Filter>>(1, Filter.Default);

                var transactions = Service.StockTransactionGet(filters);

                RaiseCompletedWithParam(transactions);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    [ProtoSerialize]
    class StockGetOp : ManagerOpBase
    {
        public StockGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();
                object stock = null;
                // Index 1 serves both forms. An int there selects the id overload; otherwise the
                // same index is read as a filter list, with Filter.Default as the fallback.
                if (TryGetParameterAt<int>(1, out var stockId))
                {
                    stock = Service.StockGet(stockId);
                }
                else
                {
                    var filters = GetParameterAt<IEnumerable<Filter>>(1, Filter.Default);

                    stock = Service.StockGet(filters);
                }

                RaiseCompletedWithParam(stock);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }

    class StockLogicalGetOp : ManagerOpBase
    {
        public StockLogicalGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // The item id at index 1 is passed to StockGetLogical, and the amount it returns
                // is sent back as is.
                var itemId = GetParameterAt<int>(1);
                var amount = Service.StockGetLogical(itemId);
                RaiseCompleted(amount);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
}
