/*
 * Returns the usage time levels for the session user, evaluated for the host group of the current
 * session and the present time.
 */
using Serilog;
using SharedLib.Commands;
using Gizmo.Web.Api.Models;
using SharedLib.Dispatcher;

namespace ServerService.Operations;

[MessagePackSerialize]
internal class UserUsageTimeLevelsGetOp : ClientOpBase
{
    public UserUsageTimeLevelsGetOp(IDispatcherCommand cmd) : base(cmd)
    {
    }

    public override void Execute()
    {
        try
        {
            if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out int userId))
            {
                ThrowAccessDenied();
            }

            // Both a user lookup and a host-group lookup must succeed; a successful lookup may
            // still yield a null hostGroupId, which is passed on unchanged.
            if (!Service.Current.TryGetCurrentSessionHostGroupId(Dispatcher, out int? hostGroupId))
            {
                ThrowAccessDenied();
            }

            IEnumerable<UserUsageTimeLevelModel> result = Service.Current
                .GetUserUsageTimeLevelsAsync(userId, hostGroupId, SharedLib.InternalDate.Now).GetAwaiter().GetResult();
        
            RaiseCompletedWithParam(result);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
