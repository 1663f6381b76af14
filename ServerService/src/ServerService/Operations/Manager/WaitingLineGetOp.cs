/*
 * Returns waiting lines filtered by the IEnumerable of Filter in parameter 1. If that parameter is
 * absent, Filter.Default is used, so the command works without arguments. It completes with the
 * lines returned.
 */
using System.Linq.Expressions;
using ServerService;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class WaitingLineGetOp : ManagerOpBase
{
    public WaitingLineGetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            if (!TryGetParameterAt(1, out IEnumerable<Filter> filter))
                filter = Filter.Default;
            
            // The filter is always set by this point, either from the parameter or from the
            // default.
            var lines = Service.WaitingLineGet(filter);

            RaiseCompletedWithParam(lines);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
