/*
 * Creates deposit payment intents through the injected PaymentIntentService. Existing intents are
 * read through the shared Service by filter, integer id or GUID.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class PaymentIntentController : SecuredControllerWithServiceBase
    {
        private readonly PaymentIntentService _paymentIntentService;
        public PaymentIntentController(PaymentIntentService paymentIntentService, ServerService.Service service) : base(service)
        {
            _paymentIntentService = paymentIntentService;
        }

        [HttpPost]
        [Route("deposit")]
        public async Task<PaymentIntentCreateResultModel> DepositIntentCreateAsync(PaymentIntentCreateParametersDepositModel parameters, CancellationToken cancellationToken = default)
        {
            // Handles POST .../PaymentIntent/deposit. The route is explicit, so the Async suffix
            // in the method name does not appear in the URL.
            var result = await _paymentIntentService.PaymentIntentCreateAsync(parameters, cancellationToken);
            return result;
        }

        [HttpGet]
        public Task<PagedList<PaymentIntentModel>> Get([FromQuery] PaymentIntentsFilter filter)
        {
            return Service.GetPaymentIntentsAsync(filter);
        }

        [HttpGet]
        [Route("{id:int}")]
        public Task<PaymentIntentModel> GetById(int id)
        {
            return Service.GetPaymentIntentByIdAsync(id);
        }

        /// <summary>
        /// The int and guid route constraints keep this action apart from GetById.
        /// .../PaymentIntent/42 binds id 42, while a GUID-formatted segment reaches this action.
        /// </summary>
        [HttpGet]
        [Route("{guid:guid}")]
        public Task<PaymentIntentModel> GetByGuid(Guid guid)
        {
            return Service.GetPaymentIntentByGuidAsync(guid);
        }
    }
}
