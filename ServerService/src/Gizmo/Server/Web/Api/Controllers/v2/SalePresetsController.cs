/*
 * Serves version 2.0 create, read, update and delete endpoints for two kinds of sale presets: time
 * presets under the "time" sub-route and money presets under "money". Each action forwards its
 * input unchanged to the shared Service inherited from SecuredControllerWithServiceBase and
 * returns that call's task. No action holds state or checks input of its own. Filters bind from
 * the query string, create and update models from the JSON body, and ids from the route.
 */
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using ServerService;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route(Gizmo.Shared.Constants.WebApiDefaultRouteTemplate)]
    public class SalePresetsController : SecuredControllerWithServiceBase
    {
        public SalePresetsController(Service service) : base(service)
        {
        }

        [HttpGet]
        [Route("time")]
        public Task<PagedList<TimeSalePresetModel>> GetTimeSalePresets([FromQuery] TimeSalePresetsFilter filter)
        {
            return Service.GetTimeSalePresetsAsync(filter);
        }

        /// <summary>
        /// The int constraint means a non-numeric id does not match this route, so such requests
        /// never reach the action.
        /// </summary>
        [Route("time/{id:int}")]
        [HttpGet]
        public Task<TimeSalePresetModel?> GetTimeSalePresetById(int id)
        {
            return Service.GetTimeSalePresetByIdAsync(id);
        }

        [HttpPost]
        [Route("time")]
        public Task<CreateResult> CreateTimeSalePreset([FromBody] TimeSalePresetModelCreate item)
        {
            return Service.CreateTimeSalePresetAsync(item);
        }

        /// <summary>
        /// The route carries no id, so which time preset is updated depends only on the body model
        /// passed to Service.
        /// </summary>
        [HttpPut]
        [Route("time")]
        public Task<UpdateResult> UpdateTimeSalePreset([FromBody] TimeSalePresetModelUpdate item)
        {
            return Service.UpdateTimeSalePresetAsync(item);
        }

        [Route("time/{id:int}")]
        [HttpDelete]
        public Task<DeleteResult> DeleteTimeSalePreset(int id)
        {
            return Service.DeleteTimeSalePresetAsync(id);
        }

        /// <summary>
        /// Mirrors the time endpoints for money presets; the two sets differ only in sub-route,
        /// model types and the Service methods called.
        /// </summary>
        [HttpGet]
        [Route("money")]
        public Task<PagedList<MoneySalePresetModel>> GetMoneySalePresets([FromQuery] MoneySalePresetsFilter filter)
        {
            return Service.GetMoneySalePresetsAsync(filter);
        }

        [Route("money/{id:int}")]
        [HttpGet]
        public Task<MoneySalePresetModel?> GetMoneySalePresetById(int id)
        {
            return Service.GetMoneySalePresetByIdAsync(id);
        }

        [HttpPost]
        [Route("money")]
        public Task<CreateResult> CreateMoneySalePreset([FromBody] MoneySalePresetModelCreate item)
        {
            return Service.CreateMoneySalePresetAsync(item);
        }

        [HttpPut]
        [Route("money")]
        public Task<UpdateResult> UpdateMoneySalePreset([FromBody] MoneySalePresetModelUpdate item)
        {
            return Service.UpdateMoneySalePresetAsync(item);
        }

        [Route("money/{id:int}")]
        [HttpDelete]
        public Task<DeleteResult> DeleteMoneySalePreset(int id)
        {
            return Service.DeleteMoneySalePresetAsync(id);
        }
    }
}
