/*
 * Deposit operations for the manager. Each class wraps an IDispatcherCommand and reads its
 * arguments by position, starting at index 1. It calls the matching Service method and reports the
 * outcome through RaiseCompleted, RaiseCompletedWithParam, RaiseInvalidParams or RaiseFailed.
 * Execute is the only entry point, and its try block sends any exception from argument reading or
 * from the service to RaiseFailed. The balance and transaction-info queries choose between two
 * overloads depending on what index 1 holds.
 */
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ServerService.Operations.Manager
{
    /// <summary>
    /// Adds funds to a deposit account. It reads the account id, amount, payment method id and cash
    /// flag from indexes 1 to 4, and returns the service result as the completion value.
    /// </summary>
    class DepositAddOp : ManagerOpBase
    {
        public DepositAddOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                var accountId = GetParameterAt<int>(1);
                var amount = GetParameterAt<decimal>(2);
                var paymentMethodId = GetParameterAt<int>(3);
                var isCash = GetParameterAt<bool>(4);

                // The value DepositAdd returns is passed straight through as the completion
                // result, with no check or conversion here.
                var r = Service.DepositAdd(accountId, amount, paymentMethodId, isCash);

                RaiseCompleted(r);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    /// <summary>
    /// Takes the same four arguments in the same order as DepositAddOp but routes them to
    /// DepositWithdraw.
    /// </summary>
    class DepositWithdrawOp : ManagerOpBase
    {
        public DepositWithdrawOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                var accountId = GetParameterAt<int>(1);
                var amount = GetParameterAt<decimal>(2);
                var paymentMethodId = GetParameterAt<int>(3);
                var isCash = GetParameterAt<bool>(4);

                var r = Service.DepositWithdraw(accountId, amount, paymentMethodId, isCash);

                RaiseCompleted(r);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    class DepositBalanceGetOp : ManagerOpBase
    {
        public DepositBalanceGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();                
                object r = null;
                // An int at index 1 selects the single-account overload. Without one, the
                // all-accounts overload runs and index 2 is never read.
                if (TryGetParameterAt<int>(1, out var accountId))
                {
                    // The cash-return filter is optional and falls back to false.
                    var filterByCashReturn = GetParameterAt<bool>(2, false);
                    r = Service.DepositBalanceGet(accountId, filterByCashReturn);
                }
                else
                {
                    r = Service.DepositBalanceGet();
                }
                     
                RaiseCompleted(r);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    [ProtoSerialize]
    class DepositTransactionGetOp : ManagerOpBase
    {
        public DepositTransactionGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                // Filter.Default is passed as the fallback for the filter list at index 1.
                var filters = GetParameterAt<IEnumerable<Filter>>(1, Filter.Default);
                
                var transactions = Service.DepositTransactionGet(filters);

                RaiseCompletedWithParam(transactions);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    [ProtoSerialize]
    class DepositPaymentGetOp : ManagerOpBase
    {
        public DepositPaymentGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                var filters = GetParameterAt<IEnumerable<Filter>>(1, Filter.Default);

                var transactions = Service.DepositPaymentGet(filters);

                RaiseCompletedWithParam(transactions);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    [ProtoSerialize]
    class DepositTransactionInfoGetOp : ManagerOpBase
    {
        public DepositTransactionInfoGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();
                object info = null;

                // The int check runs first, so a transaction id at index 1 takes precedence over a
                // DepositTransactionInfoFilter. Anything else reports invalid parameters and
                // returns without raising completion.
                if (TryGetParameterAt<int>(1, out var transactionId))
                {
                    info = Service.DepositTransactionInfoGet(transactionId);
                }
                else if (TryGetParameterAt<DepositTransactionInfoFilter>(1, out var filters))
                {
                    info = Service.DepositTransactionInfoGet(filters);
                }
                else 
                {
                    RaiseInvalidParams();
                    return;
                }

                RaiseCompletedWithParam(info);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }

    /// <summary>
    /// Voids part or all of a deposit payment. It does so synchronously, blocking on the service's
    /// asynchronous method.
    /// </summary>
    class DepositVoidOp : ManagerOpBase
    {
        public DepositVoidOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // The payment id and amount are required. If either cannot be read, its name goes
                // to RaiseInvalidParams and nothing is voided.
                if (!TryGetParameterAt<int>(1, out var depositPaymentId))
                {
                    RaiseInvalidParams("depositPaymentId");
                    return;
                }
                
                if (!TryGetParameterAt<decimal>(2, out var amount))
                {
                    RaiseInvalidParams("amount");
                    return;
                }

                var refundMethodId = GetParameterAt<int>(3);
                var receiptOverride = GetParameterAt<bool>(4);

                // The amount, refund method and receipt override travel together in
                // DepositRefundOptions, while the payment id is passed as a separate argument.
                var options = new DepositRefundOptions
                {
                    RefundMethodId = refundMethodId,
                    Amount = amount,
                    ReceiptOverride = receiptOverride
                };

                // GetAwaiter().GetResult() waits for the task to finish and rethrows its exception
                // unwrapped. A failure therefore reaches the catch below, and completion is raised
                // only after the void has finished.
                Service.VoidDepositPaymentAsync(depositPaymentId, options).GetAwaiter().GetResult();
                RaiseCompleted();
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
}
