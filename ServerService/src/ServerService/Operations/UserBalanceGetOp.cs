/*
 * Returns the balance of the calling session's user, read synchronously from the service.
 */
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Microsoft.EntityFrameworkCore;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    /// <summary>
    /// This op derives from IOperationBase rather than ClientOpBase, yet uses the same members as
    /// the other ops.
    /// </summary>
    [ProtoSerialize]
    class UserBalanceGetOp : IOperationBase
    {
        public UserBalanceGetOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                int userId;
                // The user id is taken from the session, not from the command.
                if (!Service.Current.TryGetCurrentSessionUserId(this.Dispatcher, out userId))
                {
                    this.ThrowAccessDenied();
                }

                var result = Service.Current.UserBalanceGet(userId);
                RaiseCompletedWithParam(result);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
}
