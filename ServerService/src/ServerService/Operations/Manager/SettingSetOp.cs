/*
 * Writes a setting: key at 1, value at 2 and description at 3 are all read with GetParameterAt and
 * passed to Service.SettingSet, then the op completes with no result; exceptions go to
 * RaiseFailed.
 */
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;

namespace ServerService.Operations.Manager;

internal class SettingSetOp : ManagerOpBase
{
    public SettingSetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();
            var key = GetParameterAt<string>(1);
            var value = GetParameterAt<string>(2);
            var description = GetParameterAt<string?>(3);
            Service.SettingSet(key, value, description);
            RaiseCompleted();
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
