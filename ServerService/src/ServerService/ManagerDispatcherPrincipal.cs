using System.Security.Principal;
using SharedLib.Dispatcher;

namespace Gizmo.Web.Hubs
{
    /// <summary>
    /// An operator logged in on a manager connection, with the cash register of the manager's machine.
    /// </summary>
    public class ManagerDispatcherPrincipal : DispatcherPrincipal
    {
        public ManagerDispatcherPrincipal(IMessageDispatcher dispatcher, IIdentity identity) : base(dispatcher, identity)
        {
        }

        public int RegisterId { get; set; }

        /// <summary>
        /// The operator's identity (its user id and claims).
        /// </summary>
        public IntegrationLib.ClaimsUserIdentity UserIdentity => Identity as IntegrationLib.ClaimsUserIdentity;
    }
}
