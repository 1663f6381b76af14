/*
 * Reads a Register from parameter 1, adds it through Service.RegisterAdd and completes with that
 * same variable as a parameter; exceptions go to RaiseFailed.
 */
using Gizmo.DAL.Entities;
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class RegisterAddOp : ManagerOpBase
{
    public RegisterAddOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();
            var obj = GetParameterAt<Register>(1);
            Service.RegisterAdd(obj);
            RaiseCompletedWithParam(obj);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
