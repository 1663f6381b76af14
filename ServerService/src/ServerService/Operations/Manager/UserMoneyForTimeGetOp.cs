/*
 * Passes the user id at parameter 1 and the int second count at parameter 2 to
 * Service.GetMoneyForTime and completes with the response; exceptions go to RaiseFailed.
 */
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;

namespace ServerService.Operations.Manager;

internal class UserMoneyForTimeGetOp : ManagerOpBase
{
    public UserMoneyForTimeGetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();

            var userId = GetParameterAt<int>(1);
            var seconds = GetParameterAt<int>(2);
            var respond = Service.GetMoneyForTime(userId, seconds);
            RaiseCompleted(respond);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
