/*
 * Reads a PresetTimeSaleMoney from parameter 1, adds it through Service.PresetTimeSaleMoneyAdd and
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

internal class PresetTimeSaleMoneyAddOp : ManagerOpBase
{
    public PresetTimeSaleMoneyAddOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();
            var obj = GetParameterAt<PresetTimeSaleMoney>(1);
            Service.PresetTimeSaleMoneyAdd(obj);
            RaiseCompleted(obj);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
