/*
 * Asks the service for client module information and completes with both the success flag and the
 * info value.
 */
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;
internal class ClientModuleInfoGetOp : ManagerOpBase
{
    public ClientModuleInfoGetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();
            var result = Service.TryGetClientModuleInfo(out var info);
            // info is passed even when the lookup reports failure; the ! only suppresses the
            // nullable warning.
            RaiseCompleted(result, info!);

        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
