/*
 * Logs out the user bound to the dispatcher's session and returns the logout result. When the
 * session has no user it returns UserNotLoggedIn, and exceptions are reported through RaiseFailed.
 */
using System;
using IntegrationLib;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    public class ClientSideLogoutOperation : IOperationBase
    {
        public ClientSideLogoutOperation(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            // Started is raised outside the try, before any lookup runs.
            RaiseStarted();

            try
            {
                LogoutResult result = LogoutResult.UserNotLoggedIn;
                if (Service.Current.TryGetCurrentSessionUserId(Dispatcher, out int userId))
                {
                    result = Service.Current.OnUserLogout(userId, UserSessionActionSource.Client, true);
                }
                else
                {
                    result = LogoutResult.UserNotLoggedIn;
                }

                RaiseCompleted(result);
            }
            catch (Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
