/*
 * Exposes product groups as a versioned REST resource. Each action binds its input from the query,
 * the route or the body and passes it unchanged to the injected product groups service. It returns
 * that service's task, so the framework serializes the result. The only state kept is the service
 * reference.
 */
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using Gizmo.Server.Services.Repositories;
using System.Threading.Tasks;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class ProductGroupsController : SecuredApiControllerBase, IProductGroupsController
    {
        private readonly IProductGroupsService _productGroupsService;
        public ProductGroupsController(IProductGroupsService productGroupsService)
        {
            _productGroupsService = productGroupsService;
        }


        /// <summary>
        /// GET on the controller root returns one page of groups, with paging and criteria taken
        /// from query-string values bound to the filter.
        /// </summary>
        [HttpGet]
        public Task<PagedList<ProductGroupModel>> Get([FromQuery]ProductGroupsFilter filter)
        {
            return _productGroupsService.GetProductGroupsAsync(filter);
        }

        [Route("{id:int}")]
        [HttpGet]
        public Task<ProductGroupModel> GetById(int id)
        {
            return _productGroupsService.GetProductGroupByIdAsync(id);
        }

        [HttpPost]
        public Task<CreateResult> Create([FromBody]ProductGroupModelCreate item)
        {
            return _productGroupsService.CreateProductGroupAsync(item);
        }

        /// <summary>
        /// PUT has no id in the route, so the group to change is identified only by the body model.
        /// </summary>
        [HttpPut]
        public Task<UpdateResult> Update([FromBody]ProductGroupModelUpdate item)
        {
            return _productGroupsService.UpdateProductGroupAsync(item);
        }

        [Route("{id:int}")]
        [HttpDelete]
        public Task<DeleteResult> Delete(int id)
        {
            return _productGroupsService.DeleteProductGroupAsync(id);
        }

    }
}
