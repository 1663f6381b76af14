/*
 * Reads settings in one of two modes chosen by the type of parameter 1: a single value by string
 * key, or a list by filter; RaiseStarted is not called.
 */
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System.Linq.Expressions;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class SettingGetOp : ManagerOpBase
{
    public SettingGetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            if (TryGetParameterAt<string>(1, out var key))
            {
                // Blank or whitespace keys are rejected as invalid key before any lookup.
                if (string.IsNullOrWhiteSpace(key))
                {
                    RaiseInvalidParams("key");
                    return;
                }

                // The default value at 2 is optional; the read's success flag is ignored.
                TryGetParameterAt<string?>(2, out var defaultValue);

                var result = Service.SettingTryGet<string>(key, defaultValue, out string? value);
                RaiseCompleted(result, value!);

            }
            else if (TryGetParameterAt<IEnumerable<Filter>?>(1, out var filter) || IsParameterAtEqualsNull(1))
            {
                // Reached for a Filter sequence or an explicit null at position 1; anything else
                // is reported as invalid parameters.
                var obj = Service.SettingGet(filter);
                RaiseCompletedWithParam(obj);
            }
            else
            {
                RaiseInvalidParams();
            }
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
