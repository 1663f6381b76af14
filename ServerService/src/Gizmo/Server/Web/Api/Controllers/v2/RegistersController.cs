/*
 * Exposes registers with CRUD plus undelete. Each action is async, awaits the matching call on the
 * injected register service and passes the request's cancellation token through.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class RegistersController : SecuredApiControllerBase
    {
        private readonly IRegisterService _repository;
        public RegistersController(IRegisterService repository)
        {
            _repository = repository;
        }

        [HttpGet]
        public async Task<PagedList<RegisterModel>> Get([FromQuery]RegistersFilter filter, CancellationToken cancellationToken)
        {
            return await _repository.GetAsync(filter, cancellationToken);
        }

        /// <summary>
        /// Both GET actions are named Get and are told apart by route: the root takes a filter and
        /// this one an integer id.
        /// </summary>
        [Route("{id:int}")]
        [HttpGet]
        public async Task<RegisterModel> Get(int id, CancellationToken cancellationToken)
        {
            return await _repository.GetAsync(id, cancellationToken);
        }


        [HttpPost]
        public async Task<CreateResult> Create([FromBody]RegisterModelCreate item, CancellationToken cancellationToken)
        {
            return await _repository.CreateAsync(item, cancellationToken);
        }

        [HttpPut]
        public async Task<UpdateResult> Update([FromBody]RegisterModelUpdate item, CancellationToken cancellationToken)
        {
            return await _repository.UpdateAsync(item, cancellationToken);
        }

        [Route("{id:int}")]
        [HttpDelete]
        public async Task<DeleteResult> Delete(int id, CancellationToken cancellationToken)
        {
            return await _repository.DeleteAsync(id, cancellationToken);
        }

        /// <summary>
        /// Undelete shares the {id:int} path with DELETE and differs only by verb. Update, by
        /// contrast, uses PUT on the root with the id in the body. For example, PUT .../Registers/4
        /// calls UnDeleteAsync(4, token).
        /// </summary>
        [Route("{id:int}")]
        [HttpPut]
        public async Task<UpdateResult> UndDelete(int id, CancellationToken cancellationToken)
        {
            return await _repository.UnDeleteAsync(id, cancellationToken);
        }

    }
}
