/*
 * Passes the int product id at parameter 1 and the decimal amount at parameter 2 to
 * Service.StockSet and completes with its return value; exceptions go to RaiseFailed.
 */
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;

namespace ServerService.Operations.Manager;

internal class StockSetOp : ManagerOpBase
{
    public StockSetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();

            var productId = GetParameterAt<int>(1);
            var amount = GetParameterAt<decimal>(2);
            var obj = Service.StockSet(productId, amount);
            RaiseCompleted(obj);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
