/*
 * Gives read-only access to asset transactions under version 2.0 of the API. It offers a filtered,
 * paged list and a lookup by integer id, and each is forwarded unchanged to the inherited service.
 */
using Gizmo.Server.Services;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class AssetTransactionsController : SecuredControllerWithServiceBase, IAssetTransactionsController
    {
        public AssetTransactionsController(ServerService.Service service) : base(service)
        {
        }

        [HttpGet]
        public Task<PagedList<AssetTransactionModel>> Get([FromQuery] AssetTransactionsFilter filter)
        {
            return Service.GetAssetTransactionsAsync(filter);
        }

        /// <summary>
        /// The int route constraint means a non-numeric id segment does not match this action.
        /// </summary>
        [Route("{id:int}")]
        [HttpGet]
        public Task<AssetTransactionModel> GetById(int id)
        {
            return Service.GetAssetTransactionByIdAsync(id);
        }
    }
}
