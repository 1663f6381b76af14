/*
 * Sets a new password, read from index 1, for the user bound to the dispatcher's session, without
 * asking for the old one.
 */
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    public class SetUserPasswordOperation : IOperationBase
    {
        public SetUserPasswordOperation(IDispatcherCommand cmd) : base(cmd)
        {
        }

        /// <summary>
        /// There is no try block here, so exceptions leave Execute instead of going through
        /// RaiseFailed.
        /// </summary>
        public override void Execute()
        {
            RaiseStarted();

            string newPassword = GetParameterAt<string>(1);
            if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out int userId))
            {
                ThrowAccessDenied();
            }

            Service.Current.UserPasswordSet(userId, newPassword);

            RaiseCompleted();
        }
    }
}
