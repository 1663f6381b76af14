/*
 * Invoices a product order: the order at 1, a Payment sequence at 2 and a bool at 3 are all read
 * with GetParameterAt, passed to Service.ProductOrderInvoice, and the op completes with its
 * result.
 */
using Microsoft.Extensions.Localization;
using Gizmo.DAL.Entities;
using Serilog;
using SharedLib.Commands;

namespace ServerService.Operations.Manager;

internal class ProductOrderInvoiceOp : ManagerOpBase
{
    public ProductOrderInvoiceOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();

            var o = GetParameterAt<ProductOrder>(1);
            var p = GetParameterAt<IEnumerable<Payment>>(2);
            var fr = GetParameterAt<bool>(3);
            var obj = Service.ProductOrderInvoice(o, p, fr);
            RaiseCompleted(obj);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
