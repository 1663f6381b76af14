/*
 * Asks the service for server module information and completes with the success flag plus the
 * info; info is passed either way, and the ! only silences the nullable warning.
 */
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;
internal class ServerModuleInfoGetOp : ManagerOpBase
{
    public ServerModuleInfoGetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();
            var result = Service.TryGetServerModuleInfo(out var info);
            RaiseCompleted(result, info!);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
