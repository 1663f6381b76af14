namespace SharedLib.Dispatcher
{
    using System;
    using System.Security.Permissions;

    /// <summary>
    /// Names the claim (Resource with the value Operation, "*" for any) that the principal of the
    /// connection must hold for the operations of the marked class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
    public sealed class ClaimsPrincipalPermissionAttribute : Attribute
    {
        public ClaimsPrincipalPermissionAttribute(SecurityAction action)
        {
            Action = action;
        }

        public SecurityAction Action { get; }

        public string Resource { get; set; }

        public string Operation { get; set; }
    }
}
