/*
 * Changes the session user's password, passing the old and new values from parameter indexes 1 and
 * 2 to UserPasswordChange; any exception is reported through RaiseFailed.
 */
using System;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    public class ChangeUserPasswordOperation : IOperationBase
    {
        public ChangeUserPasswordOperation(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                string oldPassword = GetParameterAt<string>(1);
                string newPassword = GetParameterAt<string>(2);

                // The user id comes from the dispatcher's session, not from the request, so the
                // change always targets the caller's own user.
                if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out int userId))
                {
                    ThrowAccessDenied();
                }

                Service.Current.UserPasswordChange(userId, oldPassword, newPassword);

                RaiseCompleted();
            }
            catch (Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
