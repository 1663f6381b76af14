/*
 * Provides create, read, update and delete endpoints for assets under version 2.0 of the API. Each
 * one forwards its bound argument to the matching asynchronous method of the inherited service and
 * returns that method's task as is.
 */
using Gizmo.Server.Services;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.Controllers.v2
{

    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class AssetsController : SecuredControllerWithServiceBase, IAssetsController
    {

        public AssetsController(ServerService.Service service) : base(service)
        {
        }

        [HttpGet]
        public Task<PagedList<AssetModel>> Get([FromQuery] AssetsFilter filter)
        {
            return Service.GetAssetsAsync(filter);
        }

        [Route("{id:int}")]
        [HttpGet]
        public Task<AssetModel> GetById(int id)
        {
            return Service.GetAssetByIdAsync(id);
        }

        [HttpPost]
        public Task<CreateResult> Create([FromBody] AssetModelCreate item)
        {
            return Service.CreateAssetAsync(item);
        }

        [HttpPut]
        public Task<UpdateResult> Update([FromBody] AssetModelUpdate item)
        {
            return Service.UpdateAssetAsync(item);
        }

        /// <summary>
        /// Delete takes its id from the URL path, while Create and Update take their models from
        /// the body.
        /// </summary>
        [Route("{id:int}")]
        [HttpDelete]
        public Task<DeleteResult> Delete(int id)
        {
            return Service.DeleteAssetAsync(id);
        }
    }
}
