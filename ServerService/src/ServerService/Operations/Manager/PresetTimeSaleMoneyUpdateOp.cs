/*
 * Reads a PresetTimeSaleMoney from parameter 1, applies it with Service.PresetTimeSaleMoneyUpdate
 * and completes with that same variable; any exception from reading or updating is reported via
 * RaiseFailed.
 */
using Gizmo.DAL.Entities;
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System.Linq.Expressions;

namespace ServerService.Operations.Manager;

internal class PresetTimeSaleMoneyUpdateOp : ManagerOpBase
{
    public PresetTimeSaleMoneyUpdateOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();
            var obj = GetParameterAt<PresetTimeSaleMoney>(1);
            Service.PresetTimeSaleMoneyUpdate(obj);
            RaiseCompleted(obj);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
