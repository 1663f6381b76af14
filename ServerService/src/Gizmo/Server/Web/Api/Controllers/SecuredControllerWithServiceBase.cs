/*
 * Secured controller base that keeps the constructor's server service for subclasses.
 */
namespace Gizmo.Server.Web.Api.Controllers
{
    public class SecuredControllerWithServiceBase : Controllers.SecuredApiControllerBase
    {
        public SecuredControllerWithServiceBase(ServerService.Service service) : base()
        {
            // A null service fails construction with ArgumentNullException.
            this.Service = service ?? throw new ArgumentNullException(nameof(service));
        }

        protected ServerService.Service Service { get; set; }
    }
}
