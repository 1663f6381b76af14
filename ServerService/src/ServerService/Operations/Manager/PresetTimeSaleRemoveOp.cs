/*
 * Removes one preset time sale by the int id in parameter 1 through Service.PresetTimeSaleRemove
 * and completes with no result; exceptions go to RaiseFailed.
 */
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;

namespace ServerService.Operations.Manager;

internal class PresetTimeSaleRemoveOp : ManagerOpBase
{
    public PresetTimeSaleRemoveOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();
            var presetId = GetParameterAt<int>(1);
            Service.PresetTimeSaleRemove(presetId);
            RaiseCompleted();
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
