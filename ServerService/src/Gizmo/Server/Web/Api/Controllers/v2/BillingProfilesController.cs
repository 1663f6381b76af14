/*
 * Manages billing profiles and their rates through version 2.0 of the API. Profile actions follow
 * the list, get, create, update and delete pattern against the inherited service. Rate actions sit
 * under the profile's id route for listing, creating and deleting, while rate updates use a flat
 * rates route with the model in the body. Every action returns the service's task without awaiting
 * it.
 */
using Gizmo.Server.Services;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class BillingProfilesController : SecuredControllerWithServiceBase, IBillingProfilesController
    {

        public BillingProfilesController(ServerService.Service service) : base(service)
        {

        }

        [HttpGet]
        public Task<PagedList<BillingProfileModel>> Get([FromQuery]BillingProfilesFilter filter)
        {
            return Service.GetBillingProfilesAsync(filter);
        }

        /// <summary>
        /// GetById also binds ModelFilterOptions from the query string and returns a nullable
        /// model, so the service may hand back null for a profile it does not return.
        /// </summary>
        [Route("{id:int}")]
        [HttpGet]
        public Task<BillingProfileModel?> GetById(int id, [FromQuery] ModelFilterOptions options)
        {
            return Service.GetBillingProfileByIdAsync(id, options);
        }

        [HttpPost]
        public Task<CreateResult> Create([FromBody] BillingProfileModelCreate item)
        {
            return Service.CreateBillingProfileAsync(item);
        }

        [HttpPut]
        public Task<UpdateResult> Update([FromBody] BillingProfileModelUpdate item)
        {
            return Service.UpdateBillingProfileAsync(item);
        }

        [Route("{id:int}")]
        [HttpDelete]
        public Task<DeleteResult> Delete(int id)
        {
            return Service.DeleteBillingProfileAsync(id);
        }

        [Route("{id:int}/rates")]
        [HttpGet]
        public Task<IEnumerable<BillingProfileRateModel>> GetBillingProfileRates(int id)
        {
            return Service.GetBillingProfileRatesAsync(id);
        }

        [Route("{id:int}/rates")]
        [HttpPost]
        public Task<CreateResult> CreateBillingProfileRate(int id, [FromBody] BillingProfileRateModelCreate billingProfileRate)
        {
            return Service.CreateBillingProfileRateAsync(id, billingProfileRate);
        }

        /// <summary>
        /// This route carries no profile id; only the body model reaches the service.
        /// </summary>
        [Route("rates")]
        [HttpPut]
        public Task<UpdateResult> UpdateBillingProfileRate([FromBody] BillingProfileRateModelUpdate billingProfileRate)
        {
            return Service.UpdateBillingProfileRateAsync(billingProfileRate);
        }

        /// <summary>
        /// Deleting a rate passes both the profile id and the rate id to the service; both must be
        /// integers to match the route.
        /// </summary>
        [Route("{id:int}/rates/{billingProfileRateId:int}")]
        [HttpDelete]
        public Task<DeleteResult> DeleteBillingProfileRate(int id, int billingProfileRateId)
        {
            return Service.DeleteBillingProfileRateAsync(id, billingProfileRateId);
        }
    }
}
