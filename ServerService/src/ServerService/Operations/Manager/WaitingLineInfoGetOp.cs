/*
 * Returns waiting entry information. If an int userId is in parameter 1, only that user's entries
 * are fetched; otherwise the overload without arguments supplies all of them. Either way the
 * command completes with the result.
 */
using ServerService;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class WaitingLineInfoGetOp : ManagerOpBase
{
    public WaitingLineInfoGetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            if (TryGetParameterAt(1, out int userId))
            {
                IEnumerable<WaitingEntryInfo> result = Service.WaitingLineInfoGet(userId);
                RaiseCompletedWithParam(result);
                // Returning here stops the command from also running the unfiltered query and
                // completing a second time.
                return;
            }

            IEnumerable<WaitingEntryInfo> result2 = Service.WaitingLineInfoGet();
            RaiseCompletedWithParam(result2);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
