/*
 * Returns product time info for one user as a completion parameter from
 * Service.UserProductTimeGet.
 */
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class UserProductTimeGetOp : ManagerOpBase
{
    public UserProductTimeGetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();

            // The user id at 1 is required; without it invalid parameters are reported after
            // RaiseStarted has already run.
            if (TryGetParameterAt<int>(1, out var userId))
            {
                var info = Service.UserProductTimeGet(userId);
                RaiseCompletedWithParam(info);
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
