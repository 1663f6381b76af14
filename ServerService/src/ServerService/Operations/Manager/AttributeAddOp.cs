/*
 * Reads an Attribute from command parameter 1, hands it to Service.AttributeAdd and completes with
 * that same object variable; any exception thrown while reading or adding is reported through
 * RaiseFailed instead.
 */
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

internal class AttributeAddOp : ManagerOpBase
{
    public AttributeAddOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();
            var obj = GetParameterAt<Gizmo.DAL.Entities.Attribute>(1);
            Service.AttributeAdd(obj);
            RaiseCompleted(obj);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
