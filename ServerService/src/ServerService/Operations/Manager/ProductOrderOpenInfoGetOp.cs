/*
 * Returns product order info as a completion parameter, either for one order or from
 * ProductOrderInfoGet called with a null argument.
 */
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System.Linq.Expressions;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class ProductOrderOpenInfoGetOp : ManagerOpBase
{
    public ProductOrderOpenInfoGetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            object data = null;
            // An int at position 1 selects the lookup by order id; a missing or differently typed
            // value falls through to ProductOrderInfoGet(null), so this op never reports invalid
            // parameters.
            if (TryGetParameterAt<int>(1, out var orderId))
            {
                data = Service.ProductOrderInfoGetById(orderId);
            }
            else
            {
                data = Service.ProductOrderInfoGet(null);
            }

            RaiseCompletedWithParam(data);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
