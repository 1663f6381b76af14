/*
 * Fetches invoices through Service.InvoiceGet using two optional parameters and completes with the
 * result as a parameter.
 */
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System.Linq.Expressions;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class InvoiceGetOp : ManagerOpBase
{
    public InvoiceGetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();

            // Missing or unreadable parameters fall back: the filter at 1 to Filter.Default and
            // the active flag at 2 to false, so a command carrying neither still runs with those
            // two values.
            if (!TryGetParameterAt<IEnumerable<Filter>>(1, out var filter))
            {
                filter = Filter.Default;
            }

            if (!TryGetParameterAt<bool>(2, out var active))
            {
                active = false;
            }

            var st = Service.InvoiceGet(filter, active);
            RaiseCompletedWithParam(st);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
