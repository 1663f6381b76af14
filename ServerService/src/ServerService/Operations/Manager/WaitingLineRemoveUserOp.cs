/*
 * Removes a user from waiting lines. It requires userId in parameter 1; the optional lineId in
 * parameter 2 selects the two-argument overload. Without it, the userId-only overload runs. It
 * completes with the integers returned.
 */
using ServerService;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class WaitingLineRemoveUserOp : ManagerOpBase
{
    public WaitingLineRemoveUserOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            if (!TryGetParameterAt(1, out int userId))
            {
                RaiseInvalidParams("userId");
                return;
            }

            // The return value is ignored; only lineId.HasValue decides which overload is called.
            TryGetParameterAt(2, out int? lineId);

            IEnumerable<int> result = lineId.HasValue
                ? Service.WaitingLineRemoveUser(userId, lineId.Value)
                : Service.WaitingLineRemoveUser(userId);

            RaiseCompletedWithParam(result);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
