/*
 * Returns the application info container for the user of the calling session, rejecting callers
 * with no session user.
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
    class AppInfoUserContainerGetOp : ClientOpBase
    {
        public AppInfoUserContainerGetOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                int userId;
                // The user id comes from the dispatcher's session, not from the command
                // parameters, so the command carries no user id of its own.
                if (!Service.Current.TryGetCurrentSessionUserId(this.Dispatcher, out userId))
                {
                    this.ThrowAccessDenied();
                }

                var result = Service.Current.AppInfoContainerGet(userId);        
                RaiseCompletedWithParam(result);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
}
