/*
 * Declares no actions of its own; it only passes SMSProviderService to ProvidersControllerBase
 * under API version 2.0.
 */
using Gizmo.Server.Services.Repositories;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route(Gizmo.Shared.Constants.WebApiDefaultRouteTemplate)]
    public class SmsProvidersController : ProvidersControllerBase
    {
        public SmsProvidersController(SMSProviderService service) : base(service)
        {
        }
    }
}
