/*
 * Reads an Attribute from parameter 1, applies it with Service.AttributeUpdate and completes with
 * that same object variable rather than a fresh lookup; any exception along the way is reported
 * through RaiseFailed.
 */
using Gizmo.DAL.Entities;
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

internal class AttributeUpdateOp : ManagerOpBase
{
    public AttributeUpdateOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();
            var obj = GetParameterAt<Gizmo.DAL.Entities.Attribute>(1);
            Service.AttributeUpdate(obj);
            RaiseCompleted(obj);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
