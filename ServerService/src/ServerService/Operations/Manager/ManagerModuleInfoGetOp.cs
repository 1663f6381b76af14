/*
 * Asks the service for manager module information and completes with the success flag plus the
 * info; info is passed either way, and the ! only silences the nullable warning.
 */
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;

namespace ServerService.Operations.Manager;

internal class ManagerModuleInfoGetOp : ManagerOpBase
{
    public ManagerModuleInfoGetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();
            var result = Service.TryGetManagerModuleInfo(out var info);
            RaiseCompleted(result, info!);

        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
