/*
 * Serves products and their sub-resources under one versioned route. Core product CRUD goes to the
 * injected products service. Purchase availability, images, user prices, disallowed user groups,
 * bundled products and their prices, usage availability and disallowed host groups go to the
 * inherited Service member, whose server service the constructor hands to the base class. The
 * list-style sub-resources share a pattern: GET and POST name the parent product in the path, PUT
 * carries no ids and relies on the body model, and DELETE names both parent and child ids. No
 * action adds logic; each returns the callee's task directly.
 */
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using Gizmo.Server.Services.Repositories;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class ProductsController : SecuredControllerWithServiceBase, IProductsController
    {
        /// <summary>
        /// Handles only the top-level product operations; every sub-resource action below goes
        /// through Service instead.
        /// </summary>
        private readonly IProductsService _productsService;
        /// <summary>
        /// Both dependencies come from dependency injection; the server service is passed to the
        /// base constructor rather than kept in a field here.
        /// </summary>
        public ProductsController(ServerService.Service service, IProductsService productsService)
            : base(service)
        {
            _productsService = productsService;
        }

        [HttpGet]
        public Task<PagedList<ProductModel>> Get([FromQuery]ProductsFilter filter)
        {
            return _productsService.GetProductsAsync(filter);
        }

        /// <summary>
        /// The int constraint keeps non-numeric segments such as images or bundle from matching
        /// this action. The options object is bound from the query string and passed along with the
        /// id.
        /// </summary>
        [Route("{id:int}")]
        [HttpGet]
        public Task<ProductModel> GetById(int id, [FromQuery]ModelFilterOptions options)
        {
            return _productsService.GetProductByIdAsync(id, options);
        }

        [HttpPost]
        public Task<CreateResult> Create([FromBody]ProductModelCreate product)
        {
            return _productsService.CreateProductAsync(product);
        }

        [HttpPut]
        public Task<UpdateResult> Update([FromBody]ProductModelUpdate product)
        {
            return _productsService.UpdateProductAsync(product);
        }

        [Route("{id:int}")]
        [HttpDelete]
        public Task<DeleteResult> Delete(int id)
        {
            return _productsService.DeleteProductAsync(id);
        }


        /// <summary>
        /// Purchase availability is a single object per product, so it has only GET and a PUT with
        /// the product id in the path, unlike the list-style sub-resources that also support POST
        /// and DELETE.
        /// </summary>
        [Route("{id:int}/purchaseavailability")]
        [HttpGet]
        public Task<ProductPurchaseAvailabilityModel> GetPurchaseAvailability(int id)
        {
            return Service.GetPurchaseAvailabilityAsync(id);
        }

        [Route("{id:int}/purchaseavailability")]
        [HttpPut]
        public Task<UpdateResult> UpdatePurchaseAvailability(int id, [FromBody]ProductPurchaseAvailabilityModel purchaseAvailability)
        {
            return Service.UpdatePurchaseAvailabilityAsync(id, purchaseAvailability);
        }

        #region Images
        /// <summary>
        /// Returns the images of product id as a plain enumerable, with no paging or filter.
        /// </summary>
        [Route("{id:int}/images")]
        [HttpGet]
        public Task<IEnumerable<ProductImageModel>> GetProductImages(int id)
        {
            return Service.GetProductImagesAsync(id);
        }

        /// <summary>
        /// POST attaches a new image to product id; the parent id comes from the path and is passed
        /// beside the body model.
        /// </summary>
        [Route("{id:int}/images")]
        [HttpPost]
        public Task<CreateResult> CreateProductImage(int id, [FromBody]ProductImageModelCreate productImage)
        {
            return Service.CreateProductImageAsync(id, productImage);
        }

        /// <summary>
        /// PUT uses the literal images segment with no product id, so the service has only the body
        /// model to say which image to change.
        /// </summary>
        [Route("images")]
        [HttpPut]
        public Task<UpdateResult> UpdateProductImage([FromBody]ProductImageModelUpdate productImage)
        {
            return Service.UpdateProductImageAsync(productImage);
        }

        /// <summary>
        /// Both path ids are forwarded in order; for example, DELETE .../7/images/3 calls
        /// DeleteProductImageAsync(7, 3).
        /// </summary>
        [Route("{id:int}/images/{productImageId:int}")]
        [HttpDelete]
        public Task<DeleteResult> DeleteProductImage(int id, int productImageId)
        {
            return Service.DeleteProductImageAsync(id, productImageId);
        }
        #endregion

        #region UserPrices
        /// <summary>
        /// User prices follow the same four-action pattern as images: GET and POST under the
        /// product id, PUT on the bare userprices segment, and DELETE with product and price ids.
        /// </summary>
        [Route("{id:int}/userprices")]
        [HttpGet]
        public Task<IEnumerable<ProductUserPriceModel>> GetProductUserPrices(int id)
        {
            return Service.GetProductUserPricesAsync(id);
        }

        [Route("{id:int}/userprices")]
        [HttpPost]
        public Task<CreateResult> CreateProductUserPrice(int id, [FromBody]ProductUserPriceModelCreate productUserPrice)
        {
            return Service.CreateProductUserPriceAsync(id, productUserPrice);
        }

        [Route("userprices")]
        [HttpPut]
        public Task<UpdateResult> UpdateProductUserPrice([FromBody]ProductUserPriceModelUpdate productUserPrice)
        {
            return Service.UpdateProductUserPriceAsync(productUserPrice);
        }

        [Route("{id:int}/userprices/{userPriceId:int}")]
        [HttpDelete]
        public Task<DeleteResult> DeleteProductUserPrice(int id, int userPriceId)
        {
            return Service.DeleteProductUserPriceAsync(id, userPriceId);
        }
        #endregion

        #region DisallowedUserGroups
        /// <summary>
        /// Disallowed user groups use the same four-action pattern, with the record's own id as the
        /// second path value in DELETE.
        /// </summary>
        [Route("{id:int}/disallowedusergroups")]
        [HttpGet]
        public Task<IEnumerable<ProductDisallowedUserGroupModel>> GetDisallowedUserGroups(int id)
        {
            return Service.GetDisallowedUserGroupsAsync(id);
        }

        [Route("{id:int}/disallowedusergroups")]
        [HttpPost]
        public Task<CreateResult> CreateDisallowedUserGroup(int id, [FromBody]ProductDisallowedUserGroupModelCreate productDisallowedUserGroup)
        {
            return Service.CreateDisallowedUserGroupAsync(id, productDisallowedUserGroup);
        }

        [Route("disallowedusergroups")]
        [HttpPut]
        public Task<UpdateResult> UpdateDisallowedUserGroup([FromBody]ProductDisallowedUserGroupModelUpdate productDisallowedUserGroup)
        {
            return Service.UpdateDisallowedUserGroupAsync(productDisallowedUserGroup);
        }

        [Route("{id:int}/disallowedusergroups/{productDisallowedUserGroupId:int}")]
        [HttpDelete]
        public Task<DeleteResult> DeleteDisallowedUserGroup(int id, int productDisallowedUserGroupId)
        {
            return Service.DeleteDisallowedUserGroupAsync(id, productDisallowedUserGroupId);
        }
        #endregion

        #region BundledProducts
        /// <summary>
        /// Bundled-product routes sit under the bundle prefix, and id here is the product whose
        /// bundled entries are listed or added.
        /// </summary>
        [Route("bundle/{id:int}/bundledproducts")]
        [HttpGet]
        public Task<IEnumerable<ProductBundledModel>> GetBundledProducts(int id)
        {
            return Service.GetBundledProductsAsync(id);
        }

        [Route("bundle/{id:int}/bundledproducts")]
        [HttpPost]
        public Task<CreateResult> CreateBundledProduct(int id, [FromBody]ProductBundledModelCreate bundledProduct)
        {
            return Service.CreateBundledProductAsync(id, bundledProduct);
        }

        [Route("bundle/bundledproducts")]
        [HttpPut]
        public Task<UpdateResult> UpdateBundledProduct([FromBody]ProductBundledModelUpdate bundledProduct)
        {
            return Service.UpdateBundledProductAsync(bundledProduct);
        }

        [Route("bundle/{id:int}/bundledproducts/{bundledProductId:int}")]
        [HttpDelete]
        public Task<DeleteResult> DeleteBundledProduct(int id, int bundledProductId)
        {
            return Service.DeleteBundledProductAsync(id, bundledProductId);
        }
        #endregion

        #region BundledUserPrices
        /// <summary>
        /// User prices of a bundled entry nest one level deeper, so GET, POST and DELETE need both
        /// ids. For example, GET .../bundle/5/bundledproducts/9/userprices calls
        /// GetBundledProductUserPricesAsync(5, 9).
        /// </summary>
        [Route("bundle/{id:int}/bundledproducts/{bundledProductId:int}/userprices")]
        [HttpGet]
        public Task<IEnumerable<ProductBundledUserPriceModel>> GetBundledProductUserPrices(int id, int bundledProductId)
        {
            return Service.GetBundledProductUserPricesAsync(id, bundledProductId);
        }

        [Route("bundle/{id:int}/bundledproducts/{bundledProductId:int}/userprices")]
        [HttpPost]
        public Task<CreateResult> CreateBundledProductUserPrice(int id, int bundledProductId, [FromBody]ProductBundledUserPriceModelCreate productBundleUserPrice)
        {
            return Service.CreateBundledProductUserPriceAsync(id, bundledProductId, productBundleUserPrice);
        }

        /// <summary>
        /// This update route carries no ids at all; the body model alone selects the price to
        /// change.
        /// </summary>
        [Route("bundle/bundledproducts/userprices")]
        [HttpPut]
        public Task<UpdateResult> UpdateBundledProductUserPrice([FromBody]ProductBundledUserPriceModelUpdate productBundleUserPrice)
        {
            return Service.UpdateBundledProductUserPriceAsync(productBundleUserPrice);
        }

        /// <summary>
        /// Passes three ids to the service in path order: product, bundled product and user price.
        /// </summary>
        [Route("bundle/{id:int}/bundledproducts/{bundledProductId:int}/userprices/{userPriceId:int}")]
        [HttpDelete]
        public Task<DeleteResult> DeleteBundledProductUserPrice(int id, int bundledProductId, int userPriceId)
        {
            return Service.DeleteBundledProductUserPriceAsync(id, bundledProductId, userPriceId);
        }
        #endregion

        #region UsageAvailability
        /// <summary>
        /// Usage availability under the time prefix is a single object per product, so only GET and
        /// PUT exist.
        /// </summary>
        [Route("time/{id:int}/usageavailability")]
        [HttpGet]
        public Task<ProductTimeUsageAvailabilityModel> GetUsageAvailability(int id)
        {
            return Service.GetUsageAvailabilityAsync(id);
        }

        [Route("time/{id:int}/usageavailability")]
        [HttpPut]
        public Task<UpdateResult> UpdateUsageAvailability(int id, [FromBody]ProductTimeUsageAvailabilityModel usageAvailability)
        {
            return Service.UpdateUsageAvailabilityAsync(id, usageAvailability);
        }
        #endregion

        #region DisallowedHostGroups
        /// <summary>
        /// The action names drop the time prefix, but the service calls keep it;
        /// GetDisallowedHostGroups forwards to GetTimeProductDisallowedHostGroupsAsync.
        /// </summary>
        [Route("time/{id:int}/disallowedhostgroups")]
        [HttpGet]
        public Task<IEnumerable<ProductTimeDisallowedHostGroupModel>> GetDisallowedHostGroups(int id)
        {
            return Service.GetTimeProductDisallowedHostGroupsAsync(id);
        }

        [Route("time/{id:int}/disallowedhostgroups")]
        [HttpPost]
        public Task<CreateResult> CreateDisallowedHostGroup(int id, [FromBody]ProductTimeDisallowedHostGroupModelCreate timeProductDisallowedHostGroup)
        {
            return Service.CreateTimeProductDisallowedHostGroupAsync(id, timeProductDisallowedHostGroup);
        }

        [Route("time/disallowedhostgroups")]
        [HttpPut]
        public Task<UpdateResult> UpdateDisallowedHostGroup([FromBody]ProductTimeDisallowedHostGroupModelUpdate timeProductDisallowedHostGroup)
        {
            return Service.UpdateTimeProductDisallowedHostGroupAsync(timeProductDisallowedHostGroup);
        }

        [Route("time/{id:int}/disallowedhostgroups/{timeProductDisallowedHostGroupId:int}")]
        [HttpDelete]
        public Task<DeleteResult> DeleteDisallowedHostGroup(int id, int timeProductDisallowedHostGroupId)
        {
            return Service.DeleteTimeProductDisallowedHostGroupAsync(id, timeProductDisallowedHostGroupId);
        }
        #endregion

    }
}
