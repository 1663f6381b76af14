/*
 * Reads a PresetTimeSale from parameter 1, applies it with Service.PresetTimeSaleUpdate and
 * completes with that same variable; any exception from reading or updating is reported via
 * RaiseFailed.
 */
using Gizmo.DAL.Entities;
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System.Linq.Expressions;

namespace ServerService.Operations.Manager;

internal class PresetTimeSaleUpdateOp : ManagerOpBase
{
    public PresetTimeSaleUpdateOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();
            var obj = GetParameterAt<PresetTimeSale>(1);
            Service.PresetTimeSaleUpdate(obj);
            RaiseCompleted(obj);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
