/*
 * Provides read-only version 2.0 endpoints for stock transactions, listing them by filter and
 * fetching one by id, through the shared Service inherited from SecuredControllerWithServiceBase.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using ServerService;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route(Gizmo.Shared.Constants.WebApiDefaultRouteTemplate)]
    public class StockTransactionsController : SecuredControllerWithServiceBase, IStockTransactionsController
    {
        public StockTransactionsController(Service service)
            : base(service)
        {
        }

        [HttpGet]
        public Task<PagedList<StockTransactionModel>> Get([FromQuery] StockTransactionsFilter filter)
        {
            return Service.GetStockTransactionsAsync(filter);
        }

        /// <summary>
        /// Ids that are not integers fail the route constraint and never reach GetById.
        /// </summary>
        [Route("{id:int}")]
        [HttpGet]
        public Task<StockTransactionModel?> GetById(int id)
        {
            return Service.GetStockTransactionByIdAsync(id);
        }
    }
}
