/*
 * Offers branch records through version 2.0 of the API. ApiExplorerSettings with IgnoreApi set
 * hides these endpoints from API description tooling such as generated documentation. Actions
 * cover list, get by id, create and update, with no delete, and each awaits the injected branch
 * service with the request's cancellation token.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public sealed class BranchController : SecuredApiControllerBase
    {
        /// <summary>
        /// Despite its name, this field holds the branch service interface, not a repository type.
        /// </summary>
        private readonly IBranchService _repository;
        public BranchController(IBranchService repository)
        {
            _repository = repository;
        }

        [HttpGet]
        public async Task<PagedList<BranchModel>> Get(
            [FromQuery] BranchFilter filter,
            CancellationToken cancellationToken)
        {
            return await _repository.GetAsync(filter, cancellationToken);
        }

        /// <summary>
        /// The id is bound explicitly from the route; the parameterless-route Get overload binds
        /// its filter from the query instead.
        /// </summary>
        [Route("{id:int}")]
        [HttpGet]
        public async Task<BranchModel> Get(
            [FromRoute] int id,
            CancellationToken cancellationToken)
        {
            return await _repository.GetAsync(id, cancellationToken);
        }

        [HttpPost]
        public async Task<CreateResult> Create([FromBody] BranchModelCreate branchModel,
            CancellationToken cancellationToken)
        {
            return await _repository.CreateAsync(branchModel, cancellationToken);
        }

        [HttpPut]
        public async Task<UpdateResult> Update(
            [FromBody] BranchModelUpdate branchModel,
            CancellationToken cancellationToken)
        {
            return await _repository.UpdateAsync(branchModel, cancellationToken);
        }
    }
}
