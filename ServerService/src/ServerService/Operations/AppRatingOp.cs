/*
 * Handles application rating requests from the session user. The management action at index 0
 * selects the case: a rate request stores the user's rating for an application and replies with
 * the rating read back, and other actions are refused. Every exception is reported through
 * RaiseFailed.
 */
using Gizmo.DAL.Entities;
using SharedLib.Applications;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System;

namespace ServerService.Operations
{
    public class AppRatingOp : IOperationBase
    {
        public AppRatingOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {

            try
            {
                // The rating is tied to the session user, so a dispatcher without one goes to
                // ThrowAccessDenied.
                if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out int userId))
                {
                    ThrowAccessDenied();
                }

                var mgmt = GetParameterAt<ApplicationManagement>(0);
                switch (mgmt)
                {
                    case ApplicationManagement.Rate:
                        {
                            var appIdentifier = GetParameterAt<int>(1);
                            var rating = GetParameterAt<int>(3);
                            int appId = appIdentifier;
                            var r = new AppRating { AppId = appId, UserId = userId, Value = rating };
                            Service.Current.AppRatingAdd(r);
                            // The reply is read after the add, using the same app and user ids
                            // that were just stored.
                            Rating result = Service.Current.AppRatingLegacyGet(appId, userId);
                            RaiseCompleted(result);
                            break;
                        }
                    case ApplicationManagement.GetRatingInfo:
                        {
                            // Rating info requests are not served here; the exception is caught
                            // below and reported as a failure.
                            throw new NotSupportedException();
                        }
                    default:
                        {
                            // Any other management action is answered with invalid parameters.
                            RaiseInvalidParams();
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
