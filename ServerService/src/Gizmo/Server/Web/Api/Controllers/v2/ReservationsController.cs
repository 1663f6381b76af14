/*
 * Maps reservation CRUD onto the server service held by the base class. Lists come from a query
 * filter, reads and deletes use an integer id, and creates use a body model. Updates use a body
 * model alone, because PUT has no id in the route.
 */
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class ReservationsController : SecuredControllerWithServiceBase, IReservationsController
    {
        public ReservationsController(ServerService.Service service)
            : base(service)
        {
        }

        [HttpGet]
        public Task<PagedList<ReservationModel>> Get([FromQuery]ReservationsFilter filter)
        {
            return Service.GetReservationsAsync(filter);
        }

        [Route("{id:int}")]
        [HttpGet]
        public Task<ReservationModel> GetById(int id)
        {
            return Service.GetReservationByIdAsync(id);
        }


        [HttpPost]
        public Task<CreateResult> Create([FromBody]ReservationModelCreate item)
        {
            return Service.CreateReservationAsync(item);
        }

        [HttpPut]
        public Task<UpdateResult> Update([FromBody]ReservationModelUpdate item)
        {
            return Service.UpdateReservationAsync(item);
        }

        /// <summary>
        /// The id must parse as an integer to match; other values never reach this action.
        /// </summary>
        [Route("{id:int}")]
        [HttpDelete]
        public Task<DeleteResult> Delete(int id)
        {
            return Service.DeleteReservationAsync(id);
        }

    }
}
