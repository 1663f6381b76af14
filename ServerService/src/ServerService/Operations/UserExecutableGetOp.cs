/*
 * Fetches one executable by id for the current session user and host group through the executables
 * service. The steps run in order: session user, then host group, then the id argument, then the
 * service call. As a result, the payload is read only after both session lookups have been
 * attempted.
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
    internal class UserExecutableGetOp : ClientOpBase
    {
        public UserExecutableGetOp(IDispatcherCommand cmd)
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
                // An id that fails to decode is answered with invalid parameters, and the method
                // returns before touching the service.
                if (!MessagePackTryReadObject(1, out int id))
                {
                    RaiseInvalidParams("id");
                    return;
                }

                var repo = GetRequiredService<UserExecutablesService>();
                var retValue = repo.GetUserExecutableByIdAsync(userId, hostGroupId, id).GetAwaiter().GetResult();
                RaiseCompletedWithParam(retValue);
            }
            catch (System.Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
