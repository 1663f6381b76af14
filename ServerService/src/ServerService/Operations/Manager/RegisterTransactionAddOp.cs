/*
 * Serves register transactions to manager commands. One op queries transaction info with an
 * optional filter, and the other records a new transaction from three positional parameters. Both
 * report exceptions through RaiseFailed.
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
    internal class RegisterTransactionInfoGetOp : ManagerOpBase
    {
        public RegisterTransactionInfoGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                // The filter is optional. When TryGetParameterAt cannot supply it, null is passed,
                // and the service decides what an unfiltered query returns.
                if (!TryGetParameterAt<RegisterTransactionInfoFilter>(1, out var registerTransactionInfoFilter))
                    registerTransactionInfoFilter = null;

                var o = this.Service.RegisterTransactionInfoGet(registerTransactionInfoFilter);
                this.RaiseCompletedWithParam(o);
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }

    [ProtoSerialize]
    internal class RegisterTransactionAddOp : ManagerOpBase
    {
        public RegisterTransactionAddOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                this.RaiseStarted();

                // The type, amount and comment at indexes 1, 2 and 3 are read with GetParameterAt
                // and no fallback, so this op has no RaiseInvalidParams path. Any exception from
                // reading them is reported by RaiseFailed after RaiseStarted has already been
                // raised.
                var registerTransactionType = this.GetParameterAt<RegisterTransactionType>(1);
                var amount = this.GetParameterAt<decimal>(2);
                var comment = this.GetParameterAt<string>(3);

                var data = this.Service.RegisterTransactionAdd(registerTransactionType, amount, comment);
                this.RaiseCompleted(data);
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }
}
