/*
 * Sets waiting line priorities. It requires an int-to-int dictionary in parameter 1, passes it
 * unchanged to Service.WaitingLinePrioritiesSet, and completes with no payload. If the dictionary
 * is absent, invalid parameters are raised naming "priorities".
 */
using ServerService;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class WaitingLinePrioritiesSetOp : ManagerOpBase
{
    public WaitingLinePrioritiesSetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            if (!TryGetParameterAt(1, out Dictionary<int, int> priorities))
            {
                RaiseInvalidParams("priorities");
                return;
            }

            Service.WaitingLinePrioritiesSet(priorities);
            
            RaiseCompleted();
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
