/*
 * Removes one attribute by the int id in parameter 1 through Service.AttributeRemove, then
 * completes with no result; exceptions from reading the id or removing go to RaiseFailed.
 */
using Gizmo.DAL.Entities;
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;

namespace ServerService.Operations.Manager;

internal class AttributeRemoveOp : ManagerOpBase
{
    public AttributeRemoveOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();
            var attrId = GetParameterAt<int>(1);
            Service.AttributeRemove(attrId);
            RaiseCompleted();
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
