using Gizmo.Server.Web.Api.Controllers;

namespace ServerService.Controllers
{
    /// <summary>
    /// Applications, as served by the server's application repository.
    /// </summary>
    public interface IApplicationsRepository
    {
    }

    /// <summary>
    /// Application groups, as served by the server's application group repository.
    /// </summary>
    public interface IApplicationGroupsRepository
    {
    }

    public partial class ApplicationController : SecuredControllerWithServiceBase
    {
        public ApplicationController(Service service) : base(service)
        {
        }

        private Service Repository => Service;
    }

    public partial class ApplicationGroupController : SecuredControllerWithServiceBase
    {
        public ApplicationGroupController(Service service) : base(service)
        {
        }

        private Service Repository => Service;
    }

    public partial class ApplicationExecutableController : SecuredControllerWithServiceBase
    {
        public ApplicationExecutableController(Service service) : base(service)
        {
        }

        private Service Repository => Service;
    }
}
