using SharedLib;

namespace IntegrationLib
{
    /// <summary>
    /// Outcome of a login: the result, the identity of the user that logged in and the user
    /// information still to be filled in.
    /// </summary>
    public class AuthResult
    {
        public AuthResult(LoginResult result)
        {
            Result = result;
        }

        public AuthResult(LoginResult result, ClaimsUserIdentity identity) : this(result)
        {
            Identity = identity;
        }

        public AuthResult(LoginResult result, ClaimsUserIdentity identity, UserInfoTypes requiredInfo) : this(result, identity)
        {
            RequiredInfo = requiredInfo;
        }

        public LoginResult Result { get; set; }

        public ClaimsUserIdentity Identity { get; set; }

        public UserInfoTypes RequiredInfo { get; set; }
    }
}
