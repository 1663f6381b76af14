/*
 * Records payment against the invoice whose int id is in parameter 1, choosing one of two
 * Service.InvoicePayment overloads by the types of the later parameters and completing with that
 * call's result.
 */
using Gizmo.DAL.Entities;
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class InvoicePaymentAddOp : ManagerOpBase
{
    public InvoicePaymentAddOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();

            var invoiceId = GetParameterAt<int>(1);
            // A decimal at 2 plus an int at 3 selects the single-amount form; otherwise a Payment
            // sequence at 2 selects the batch form; any other shape is reported as invalid
            // parameters without calling the service.
            if (IsParameterAtEquals<decimal>(2) && IsParameterAtEquals<int>(3))
            {
                var amount = GetParameterAt<decimal>(2);
                var paymentId = GetParameterAt<int>(3);
                var obj = Service.InvoicePayment(invoiceId, amount, amount, paymentId);
                RaiseCompletedWithParam(obj);
            }
            else if (IsParameterAtEquals<IEnumerable<Payment>>(2))
            {
                var payments = GetParameterAt<IEnumerable<Payment>>(2);
                var obj = Service.InvoicePayment(invoiceId, payments);
                RaiseCompletedWithParam(obj);
            }
            else
            {
                RaiseInvalidParams();
            }


        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
