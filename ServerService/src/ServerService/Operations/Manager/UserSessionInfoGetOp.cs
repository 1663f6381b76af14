/*
 * Returns session info for the user id at parameter 1, or reports invalid parameters when none is
 * readable; no try block wraps the body, so exceptions leave Execute instead of reaching
 * RaiseFailed.
 */
using SharedLib.Commands;
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class UserSessionInfoGetOp : ManagerOpBase
{
    public UserSessionInfoGetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        RaiseStarted();
        if (TryGetParameterAt<int>(1, out var userId))
        {
            var info = Service.UserSessionInfoGet(userId);
            RaiseCompletedWithParam(info);
            return;
        }

        RaiseInvalidParams();
    }
}
