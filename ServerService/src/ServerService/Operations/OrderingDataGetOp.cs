/*
 * Returns ordering data for the calling session's user and host group.
 */
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    [ProtoSerialize]
    class OrderingDataGetOp : ClientOpBase
    {
        public OrderingDataGetOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {          
                int userId;
                // Both the user id and the host group id come from the session; if either lookup
                // fails, ThrowAccessDenied is called.
                if (!Service.Current.TryGetCurrentSessionUserId(this.Dispatcher, out userId))
                {
                    this.ThrowAccessDenied();
                }

                // The host group id is declared nullable and is passed to the lookup as it stands.
                int? hostGroupId;
                if (!Service.Current.TryGetCurrentSessionHostGroupId(this.Dispatcher, out hostGroupId))
                {
                    this.ThrowAccessDenied();
                }

                // The user id and the host group id are passed together in one call, and the
                // result goes back unchanged.
                var result = Service.Current.OrderingDataGetByUserId(userId, hostGroupId);
                RaiseCompletedWithParam(result);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
}
