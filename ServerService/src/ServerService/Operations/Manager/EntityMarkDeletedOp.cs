/*
 * Reads any IDeletable from parameter 1, passes it to Service.MarkDeleted and completes with the
 * value that call returns; exceptions are reported through RaiseFailed.
 */
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Microsoft.Extensions.Localization;
using Serilog;
using SharedLib.Commands;

namespace ServerService.Operations.Manager;

internal class EntityMarkDeletedOp : ManagerOpBase
{
    public EntityMarkDeletedOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            RaiseStarted();
            var obj = GetParameterAt<IDeletable>(1);
            var ok = Service.MarkDeleted(obj);
            RaiseCompleted(ok);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
