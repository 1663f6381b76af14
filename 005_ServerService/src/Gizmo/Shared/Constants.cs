namespace Gizmo.Shared
{
    public static class Constants
    {
        /// <summary>
        /// Route of the versioned web API controllers.
        /// </summary>
        public const string WebApiDefaultRouteTemplate = "api/v{version:apiVersion}/[controller]";
    }
}
