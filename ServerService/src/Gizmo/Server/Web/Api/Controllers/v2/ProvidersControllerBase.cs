/*
 * Abstract versioned operator controller that exposes provider metadata and per-provider option
 * storage, handing each action to an injected provider repository service. Metadata can be listed
 * or fetched by GUID. Options are read or replaced under the provider's options route, and the
 * request cancellation token is passed through to the service.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public abstract class ProvidersControllerBase : SecuredApiControllerBase
    {
        private readonly IProviderRepositoryService _service;

        public ProvidersControllerBase(IProviderRepositoryService service) : base()
        {
            this._service = service;
        }

        private IProviderRepositoryService Service { get => _service; }

        [HttpGet]
        public IEnumerable<PaymentProviderMetadataModel> MetaDataGet()
        {
            return Service.MetaDataGet();
        }

        /// <summary>
        /// The guid route constraint keeps non-GUID path segments from matching this action.
        /// </summary>
        [Route("{providerGuid:guid}")]
        [HttpGet]
        public PaymentProviderMetadataModel MetaDataGetByGuid(Guid providerGuid)
        {
            return Service.MetaDataGet(providerGuid);
        }

        [Route("{providerGuid:guid}/options")]
        [HttpGet]
        public Task<Microsoft.Extensions.Options.StoreOptionsReadPack> ProviderOptionsReadAsync([FromRoute] Guid providerGuid, CancellationToken cancellationToken)
        {
            return Service.OptionsReadAsync(providerGuid, cancellationToken);
        }

        /// <summary>
        /// The body is a string-to-string map of option values, handed to the service unchanged.
        /// </summary>
        [Route("{providerGuid:guid}/options")]
        [HttpPut]
        public Task ProviderOptionsWriteAsync([FromRoute] Guid providerGuid, [FromBody] Dictionary<string, string> values, CancellationToken cancellationToken)
        {
            return Service.OptionsWriteAsync(providerGuid, values, cancellationToken);
        }
    }
}
