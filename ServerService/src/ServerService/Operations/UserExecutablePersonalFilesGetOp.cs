/*
 * Returns the personal files tied to executables for the current session. It uses the same
 * executables service as the single and list executable operations. The user id and nullable host
 * group id come from the session, and the client supplies only the
 * UserExecutablePersonalFilesFilter.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using MessagePack;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using Microsoft.Extensions.DependencyInjection;

namespace ServerService.Operations
{
    [MessagePackSerialize]
    internal class UserExecutablePersonalFilesGetOp : ClientOpBase
    {
        public UserExecutablePersonalFilesGetOp(IDispatcherCommand cmd)
            : base(cmd)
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
                if (!Service.Current.TryGetCurrentSessionHostGroupId(Dispatcher, out int? hostGroupId))
                {
                    ThrowAccessDenied();
                }
                // Argument 1 must decode as the personal-files filter; otherwise the reply names
                // "filters".
                if (!MessagePackTryReadObject(1, out UserExecutablePersonalFilesFilter filters))
                {
                    RaiseInvalidParams("filters");
                    return;
                }

                var repo = GetRequiredService<UserExecutablesService>();
                // Waits synchronously for the service. Any exception it throws is reported by
                // RaiseFailed below.
                var retValue = repo.GetUserExecutablePersonalFilesAsync(userId, hostGroupId, filters).GetAwaiter().GetResult();
                RaiseCompletedWithParam(retValue);
            }
            catch (System.Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
