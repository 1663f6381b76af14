/*
 * Queries attributes through Service.AttributeGet and completes with the result passed as a
 * parameter; exceptions from the query are reported through RaiseFailed.
 */
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System.Linq.Expressions;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class AttributeGetOp : ManagerOpBase
{
    public AttributeGetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();
            // The filter at position 1 is optional: when it can't be read as a Filter sequence,
            // Filter.Default is used.
            if (!TryGetParameterAt<IEnumerable<Filter>>(1, out var filter))
            {
                filter = Filter.Default;
            }

            var obj = Service.AttributeGet(filter);
            RaiseCompletedWithParam(obj);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
