/*
 * Issues API access tokens through version 2.0 of the API. The controller derives from the
 * unsecured base class, unlike the other controllers here. Both actions are GET requests whose
 * request model is bound from the query string; the model and the cancellation token are handed to
 * the injected access token service, whose result is returned. The ProducesResponseType attributes
 * document a 200 response carrying the token result and 400 or 401 responses carrying
 * WebApiErrorResponse.
 */
using Gizmo.Server.Services;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using ServerService.Web.Controllers.API.Base;
using System.Net;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    public sealed class AuthController : UnsecuredApiControllerBase
    {
        private readonly IAccessTokenService _accessTokenService;
        public AuthController(IAccessTokenService accessTokenService)
        {
            _accessTokenService = accessTokenService;
        }

        /// <summary>
        /// Authenticates an device's identity and generates an access token for accessing any protected API.
        /// </summary>
        [ProducesResponseType(typeof(AuthTokenResultModel), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(WebApiErrorResponse), (int)HttpStatusCode.BadRequest)]
        [ProducesResponseType(typeof(WebApiErrorResponse), (int)HttpStatusCode.Unauthorized)]
        [Route("accesstoken")]
        [HttpGet]
        public async Task<AuthTokenResultModel> AccessToken(
            [FromQuery] AccessTokenRequestModel model,
            CancellationToken cancellationToken)
        {
            // The token is produced entirely by the service, and no validation happens in this
            // action.
            return await _accessTokenService.AccessToken(model, cancellationToken);
        }

        /// <summary>
        /// Generates an access token for accessing any protected API using refresh token.
        /// </summary>
        [ProducesResponseType(typeof(AuthTokenResultModel), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(WebApiErrorResponse), (int)HttpStatusCode.BadRequest)]
        [ProducesResponseType(typeof(WebApiErrorResponse), (int)HttpStatusCode.Unauthorized)]
        [Route("accesstoken/refresh")]
        [HttpGet]
        public async Task<AuthTokenResultModel> AccessTokenRefresh(
            [FromQuery] AccessTokenRefreshRequestModel model,
            CancellationToken cancellationToken)
        {
            // The refresh request uses its own model type and a separate route under accesstoken,
            // but otherwise follows the same path as AccessToken.
            return await _accessTokenService.AccessTokenRefresh(model, cancellationToken);
        }
    }
}
