/*
 * Adds or updates host group waiting lines. It requires an IEnumerable of HostGroupWaitingLine in
 * parameter 1, passes it to Service.WaitingLineAddOrUpdate, and completes with what that call
 * returns.
 */
using Gizmo.DAL.Entities;
using ServerService;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class WaitingLineAddOrUpdateOp : ManagerOpBase
{
    public WaitingLineAddOrUpdateOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            if (!TryGetParameterAt(1, out IEnumerable<HostGroupWaitingLine> lines))
            {
                // The parameter name is passed so the caller can tell which argument was rejected.
                RaiseInvalidParams("lines");
                return;
            }

            var result = Service.WaitingLineAddOrUpdate(lines);
            
            RaiseCompletedWithParam(result);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
