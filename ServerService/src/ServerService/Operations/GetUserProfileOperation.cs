/*
 * Builds a profile from the user bound to the dispatcher's session and returns it. A dispatcher
 * with no session user goes to ThrowAccessDenied, and any exception is reported through
 * RaiseFailed.
 */
using System;
using Gizmo.DAL.Entities;
using IntegrationLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    public class GetUserProfileOperation : IOperationBase
    {
        public GetUserProfileOperation(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                if (!Service.Current.TryGetCurrentSessionUser(Dispatcher, out UserMember user))
                {
                    ThrowAccessDenied();
                }

                UserProfileBase profile = Service.Current.CreateUserProfile(user);

                RaiseCompleted(profile);
            }
            catch (Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
