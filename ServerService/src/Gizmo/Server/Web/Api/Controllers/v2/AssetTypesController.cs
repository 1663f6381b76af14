/*
 * Manages asset types through version 2.0 of the API with the usual list, get, create, update and
 * delete actions. Each action returns the inherited service's task directly, so status and error
 * handling come from that service and the framework.
 */
using Gizmo.Server.Services;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.Controllers.v2
{

    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class AssetTypesController : SecuredControllerWithServiceBase, IAssetTypesController
    {
        public AssetTypesController(ServerService.Service service) : base(service)
        {
        }

        [HttpGet]
        public Task<PagedList<AssetTypeModel>> Get([FromQuery]AssetTypesFilter filter)
        {
            return Service.GetAssetTypesAsync(filter);
        }

        [Route("{id:int}")]
        [HttpGet]
        public Task<AssetTypeModel> GetById(int id)
        {
            return Service.GetAssetTypeByIdAsync(id);
        }

        [HttpPost]
        public Task<CreateResult> Create([FromBody] AssetTypeModelCreate item)
        {
            return Service.CreateAssetTypeAsync(item);
        }

        /// <summary>
        /// Unlike GetById and Delete, this route has no id segment; the whole update model is bound
        /// from the request body.
        /// </summary>
        [HttpPut]
        public Task<UpdateResult> Update([FromBody] AssetTypeModelUpdate item)
        {
            return Service.UpdateAssetTypeAsync(item);
        }

        [Route("{id:int}")]
        [HttpDelete]
        public Task<DeleteResult> Delete(int id)
        {
            return Service.DeleteAssetTypeAsync(id);
        }
    }
}
