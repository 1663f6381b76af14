/*
 * Lists preset time sales through Service.PresetTimeSaleGet and completes via RaiseCompleted
 * rather than RaiseCompletedWithParam.
 */
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System.Linq.Expressions;

namespace ServerService.Operations.Manager;

internal class PresetTimeSaleGetOp : ManagerOpBase
{
    public PresetTimeSaleGetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();
            // An absent or unreadable filter at position 1 is replaced by Filter.Default.
            if (!TryGetParameterAt<IEnumerable<Filter>>(1, out var filter))
            {
                filter = Filter.Default;
            }

            var obj = Service.PresetTimeSaleGet(filter);
            RaiseCompleted(obj);

        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
