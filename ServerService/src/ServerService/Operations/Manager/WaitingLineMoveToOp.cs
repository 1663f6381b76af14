/*
 * Moves a waiting line entry to a new position. It requires entryId in parameter 1 and position in
 * parameter 2, checked in that order. A missing one raises invalid parameters naming it; otherwise
 * it calls Service.WaitingLineMoveTo and completes without payload.
 */
using ServerService;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class WaitingLineMoveToOp : ManagerOpBase
{
    public WaitingLineMoveToOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            if (!TryGetParameterAt(1, out int entryId))
            {
                RaiseInvalidParams("entryId");
                return;

            }

            if (!TryGetParameterAt(2, out int position))
            {
                RaiseInvalidParams("position");
                return;
            }

            // The position is passed on as received; no range check is made here.
            Service.WaitingLineMoveTo(entryId, position);

            RaiseCompleted();
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
