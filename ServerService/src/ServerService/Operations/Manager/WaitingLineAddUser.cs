/*
 * Puts a user into a waiting line. It requires userId in parameter 1; lineId in parameter 2 is
 * optional. With a lineId the two-argument overload runs, otherwise the userId-only one. It
 * completes with the returned waiting line entries.
 */
using Gizmo.DAL.Entities;
using ServerService;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

[ProtoSerialize]
internal class WaitingLineAddUser : ManagerOpBase
{
    public WaitingLineAddUser(IDispatcherCommand cmd) : base(cmd)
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
            TryGetParameterAt(2, out int?  lineId);

            IEnumerable<HostGroupWaitingLineEntry> result = lineId.HasValue
            ? Service.WaitingLineAddUser(userId, lineId.Value)
            : Service.WaitingLineAddUser(userId);

            RaiseCompletedWithParam(result);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
