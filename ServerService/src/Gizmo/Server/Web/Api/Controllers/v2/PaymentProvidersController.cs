/*
 * Adds no actions of its own. It places ProvidersControllerBase's endpoints under the
 * PaymentProviders route, backed by PaymentProviderService.
 */
using Gizmo.Server.Services.Repositories;
using Microsoft.AspNetCore.Mvc;
namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class PaymentProvidersController : ProvidersControllerBase
    {
        public PaymentProvidersController(PaymentProviderService service) : base(service)
        {
        }
    }
}
