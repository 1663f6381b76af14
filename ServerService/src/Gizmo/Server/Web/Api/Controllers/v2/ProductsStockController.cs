/*
 * Reads and updates product stock through the server service passed to the base class. Each action
 * forwards its bound input to that service and returns its task.
 */
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class ProductsStockController : SecuredControllerWithServiceBase, IProductsStockController
    {
        public ProductsStockController(ServerService.Service service)
            : base(service)
        {
        }

        [HttpGet]
        public Task<PagedList<ProductStockModel>> Get([FromQuery]ProductsStockFilter filter)
        {
            return Service.GetProductStockAvailability(filter);
        }

        /// <summary>
        /// Calls the same service method name as the list action, with the overload chosen by
        /// argument type: an int yields one product's stock.
        /// </summary>
        [Route("{id:int}")]
        [HttpGet]
        public Task<ProductStockModel> GetById(int id)
        {
            return Service.GetProductStockAvailability(id);
        }

        /// <summary>
        /// PUT takes a stock transaction model from the body rather than a stock model, hands it to
        /// UpdateStockTransaction and returns the outcome as an UpdateResult.
        /// </summary>
        [HttpPut]
        public Task<UpdateResult> Update([FromBody]StockTransactionCreateModel item)
        {
            return Service.UpdateStockTransaction(item);
        }

    }
}
