/*
 * Passes the user id at parameter 1 and the decimal amount at parameter 2 to
 * Service.GetTimeForMoney and completes with the response; exceptions go to RaiseFailed.
 */
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;

namespace ServerService.Operations.Manager;

internal class UserTimeForMoneyGetOp : ManagerOpBase
{
    public UserTimeForMoneyGetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();

            var userId = GetParameterAt<int>(1);
            var amount = GetParameterAt<decimal>(2);
            var respond = Service.GetTimeForMoney(userId, amount);
            RaiseCompleted(respond);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
