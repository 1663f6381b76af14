/*
 * Takes no parameters: fetches active usage session info from the service and completes with it as
 * a parameter, without raising started first; exceptions go to RaiseFailed.
 */
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class UsageSessionInfoGetOp : ManagerOpBase
{
    public UsageSessionInfoGetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            var info = Service.UsageSessionActiveInfoGet();
            RaiseCompletedWithParam(info);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
