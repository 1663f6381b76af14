/*
 * Reads and writes stored option sets for API version 2.0 by passing each request straight to
 * IOptionsStoreService.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route(Gizmo.Shared.Constants.WebApiDefaultRouteTemplate)]
    public class StoreOptionsController : SecuredApiControllerBase
    {
        private readonly IOptionsStoreService _optionsStoreService;

        public StoreOptionsController(IOptionsStoreService optionsStoreService)
        {
            _optionsStoreService = optionsStoreService;
        }

        /// <summary>
        /// GET and PUT share the base route and are told apart only by verb; optionsType has no
        /// binding attribute and is taken from request values such as the query string.
        /// </summary>
        [HttpGet]
        public Task<StoreOptionsReadPack> ReadAsync(string optionsType, CancellationToken cancellationToken)
        {
            return _optionsStoreService.ReadAsync(optionsType, cancellationToken);
        }

        [HttpPut]
        public Task WriteAsync(StoreOptionsWritePack pack, CancellationToken cancellationToken)
        {
            return _optionsStoreService.WriteAsync(pack, cancellationToken);
        }
    }
}
