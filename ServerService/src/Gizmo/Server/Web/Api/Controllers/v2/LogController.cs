/*
 * Exposes the server log over HTTP version 2.0. It offers paged, filtered listing, single entries
 * by integer id, the exception attached to an entry, and a POST that clears the log. Every action
 * hands its inputs and the request's cancellation token straight to the injected ILogService and
 * returns the result unchanged.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public sealed class LogController : SecuredApiControllerBase
    {
        private readonly ILogService _logService;
        public LogController(ILogService logService)
        {
            _logService = logService;
        }

        [HttpGet]
        public Task<PagedList<LogModel>> Get([FromQuery] LogsFilter filter, CancellationToken cancellationToken)
        {
            return _logService.GetAsync(filter, cancellationToken);
        }

        /// <summary>
        /// Shares the Get name with the listing action above and is told apart by the {id:int}
        /// template, so only an integer segment such as .../Log/15 reaches it.
        /// </summary>
        [HttpGet]
        [Route("{id:int}")]
        public Task<LogModel> Get([FromRoute] int id, CancellationToken cancellationToken)
        {
            return _logService.GetAsync(id, cancellationToken);
        }

        [HttpGet]
        [Route("{id:int}/exception")]
        public Task<LogExceptionModel> Exception([FromRoute] int id, CancellationToken cancellationToken)
        {
            return _logService.ExceptionGetAsync(id, cancellationToken);
        }

        /// <summary>
        /// The [action] token makes this POST .../Log/Clear. It takes no body and reports the
        /// outcome as an UpdateResult.
        /// </summary>
        [HttpPost]
        [Route("[action]")]
        public async Task<UpdateResult> Clear(CancellationToken cancellationToken)
        {
            var result = await _logService.ClearAsync(cancellationToken);
            return result;
        }
    }
}
