/*
 * Reads a PresetTimeSale from parameter 1, stores it through Service.PresetTimeSaleAdd and
 * completes with that same variable; any exception from reading or adding is reported via
 * RaiseFailed.
 */
using Gizmo.DAL.Entities;
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System.Linq.Expressions;

namespace ServerService.Operations.Manager;

internal class PresetTimeSaleAddOp : ManagerOpBase
{
    public PresetTimeSaleAddOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();
            var obj = GetParameterAt<PresetTimeSale>(1);
            Service.PresetTimeSaleAdd(obj);
            RaiseCompleted(obj);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
