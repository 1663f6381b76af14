/*
 * Returns registers from Service.RegisterGet as a completion parameter, reporting any exception
 * through RaiseFailed.
 */
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System.Linq.Expressions;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class RegisterGetOp : ManagerOpBase
{
    public RegisterGetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();
            // Without a readable Filter sequence at position 1 the query runs with Filter.Default.
            if (!TryGetParameterAt<IEnumerable<Filter>>(1, out var filter))
            {
                filter = Filter.Default;
            }

            var obj = Service.RegisterGet(filter);
            RaiseCompletedWithParam(obj);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
