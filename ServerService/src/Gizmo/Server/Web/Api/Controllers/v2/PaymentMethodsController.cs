/*
 * Provides create, read, update and delete endpoints for payment methods. Each one forwards
 * directly to the matching method on the Service from the base class, with no cancellation token
 * passed.
 */
using Microsoft.AspNetCore.Mvc;
using Gizmo.Web.Api.Models;
namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class PaymentMethodsController : SecuredControllerWithServiceBase, IPaymentMethodsController
    {
        public PaymentMethodsController(ServerService.Service service) : base(service)
        {
        }

        [HttpGet]
        public Task<PagedList<PaymentMethodModel>> Get([FromQuery] PaymentMethodsFilter filter)
        {
            return Service.GetPaymentMethodsAsync(filter);
        }

        [HttpGet]
        [Route("{id:int}")]
        public Task<PaymentMethodModel> GetById(int id)
        {
            return Service.GetPaymentMethodByIdAsync(id);
        }

        [HttpPost]
        public Task<CreateResult> Create([FromBody] PaymentMethodModelCreate item)
        {
            return Service.CreatePaymentMethodAsync(item);
        }

        [HttpPut]
        public Task<UpdateResult> Update([FromBody] PaymentMethodModelUpdate item)
        {
            // The PUT route carries no id, so the method to update is identified only through the
            // body model.
            return Service.UpdatePaymentMethodAsync(item);
        }

        [HttpDelete]
        [Route("{id:int}")]
        public Task<DeleteResult> Delete(int id)
        {
            // Takes the id from the route and returns the service's DeleteResult as is.
            return Service.DeletePaymentMethodAsync(id);
        }
    }
}
