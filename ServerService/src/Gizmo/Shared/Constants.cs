namespace Gizmo.Shared
{
    public static class Constants
    {
        /// <summary>
        /// Route of the versioned web API controllers.
        /// </summary>
        public const string WebApiDefaultRouteTemplate = "api/v{version:apiVersion}/[controller]";

        public static class State
        {
            public static class UserSessionState
            {
                /// <summary>
                /// State of the session of a user logged in on a host.
                /// </summary>
                public const global::SharedLib.SessionState LOGGED = global::SharedLib.SessionState.Active;
            }
        }
    }
}
