/*
 * Exposes orders over HTTP: filtered listing, lookup by id with query options, and state changes
 * for invoicing, completion, cancellation and delivery at order and order-line level. Each action
 * forwards its route, query or body values to the shared Service and returns the result as is.
 */
using Microsoft.AspNetCore.Mvc;
using Gizmo.Web.Api.Models;
namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class OrdersController : SecuredControllerWithServiceBase, IOrdersController
    {
        public OrdersController(ServerService.Service service) : base(service)
        {
        }

        [HttpGet]
        public Task<PagedList<OrderModel>> Get([FromQuery] OrdersFilter filter)
        {
            return Service.GetOrders(filter);
        }

        [HttpGet]
        [Route("{id:int}")]
        public Task<OrderModel> GetById(int id, [FromQuery] ModelFilterOptions options)
        {
            return Service.GetOrderByIdAsync(id, options);
        }

        [HttpPost]
        [Route("{id:int}/invoice")]
        public Task<CreateResult> InvoiceOrder(int id)
        {
            // The second argument to InvoiceOrderAsync is always null from this endpoint; only the
            // order id comes from the route.
            return Service.InvoiceOrderAsync(id, null);
        }

        [HttpPut]
        [Route("{id:int}/complete")]
        public Task<UpdateResult> CompleteOrder(int id)
        {
            return Service.CompleteOrderAsync(id);
        }

        [HttpPut]
        [Route("{id:int}/cancel")]
        public Task<UpdateResult> CancelOrder(int id)
        {
            return Service.CancelOrderAsync(id);
        }

        [HttpGet]
        [Route("{id:int}/delivered")]
        public Task<GetResult<bool>> GetOrderDeliveredStatus(int id)
        {
            return Service.GetOrderDeliveredStatusAsync(id);
        }

        [HttpPut]
        [Route("{id:int}/delivered")]
        public Task<UpdateResult> SetOrderDeliveredStatus(int id)
        {
            // Shares the {id}/delivered route with the GET above and is told apart by HTTP verb.
            // This PUT has no body, so only the order id reaches the service.
            return Service.SetOrderDeliveredStatusAsync(id);
        }

        [HttpGet]
        [Route("{id:int}/orderlines/{orderLineId:int}/delivered")]
        public Task<OrderLineDeliveredStatusModel> GetOrderLineDeliveredStatus(int id, int orderLineId)
        {
            return Service.GetOrderLineDeliveredStatusAsync(id, orderLineId);
        }

        [HttpPut]
        [Route("{id:int}/orderlines/{orderLineId:int}/delivered")]
        public Task<UpdateResult> SetOrderLineDeliveredQuantity(int id, int orderLineId, [FromBody] OrderLineDeliveredStatusModelUpdate deliveredStatus)
        {
            return Service.SetOrderLineDeliveredStatusAsync(id, orderLineId, deliveredStatus);
        }
    }
}
