/*
 * Logs a user in from the client side. The authentication parameters at index 1 are checked first.
 * A successful check is followed by a session login on the calling host. A successful login adds a
 * user profile filled with the user's group name and password-change permission. The auth result,
 * holding whichever login result came last, is returned with the profile, which is null unless
 * both steps succeeded.
 */
using System.Collections.Generic;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using IntegrationLib;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System.Linq;

namespace ServerService.Operations
{
    public class ClientSideLoginOperation : IOperationBase
    {
        public ClientSideLoginOperation(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            RaiseStarted();

            var authParams = GetParameterAt<IDictionary<string, object>>(1);

            var authResult = Service.Current.UserAuthenticate(authParams, Dispatcher);
            UserProfileBase userProfile = null;
            if (authResult.Result == LoginResult.Ok)
            {
                // perform login, return result
                var host = Service.Current.HostComputerGet(Dispatcher);
                // The session login result overwrites the authentication result, so a login
                // refusal reaches the client in the same field.
                authResult.Result =
                    Service.Current.OnUserLogin(authResult.Identity.UserId, host.Id, null, UserSessionActionSource.Client, true);

                if (authResult.Result == LoginResult.Ok)
                {
                    var user = Service.Current.UserGet(authResult.Identity.UserId);
                    userProfile = Service.Current.CreateUserProfile(user);

                    using (var db = Service.Current.GetDbNonProxyContext())
                    {
                        // Single throws if the user's group row is missing; only the group name
                        // and the no-login-from-client flag are loaded.
                        var ug = db.UserGroups.Where(ug => ug.Id == user.UserGroupId)
                            .Select(ug => new { ug.Name, DisallowLoginFromClient = ug.Options.HasFlag(UserGroupOptionType.NoLoginFromClient) })
                            .Single();

                        userProfile.GroupName = ug.Name;
                        // Password change is allowed exactly when the group does not carry the
                        // no-login-from-client option.
                        userProfile.CanChangePassword = !ug.DisallowLoginFromClient;
                    }
                }
            }

            RaiseCompleted(authResult, userProfile);
        }
    }
}
