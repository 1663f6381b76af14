/*
 * Secured controller base adding a helper that looks up a host's dispatcher through the shared
 * service.
 */
namespace Gizmo.Server.Web.Api.Controllers
{
    public class SecuredHostApiControllerBase : SecuredControllerWithServiceBase
    {
        public SecuredHostApiControllerBase(ServerService.Service service) : base(service)
        {

        }

        /// <summary>
        /// Get host dispatcher
        /// </summary>
        protected ServerService.ClientDispatcher HostDispatcherGet(int hostId, bool throwOnInvalidDispatcher = true)
        {
            // Forwards both arguments unchanged; the service decides how an invalid dispatcher is
            // handled.
            return this.Service.HostDispatcherGet(hostId, throwOnInvalidDispatcher);
        }
    }
}
