/*
 * Issues and refreshes user access tokens over GET endpoints and binds each request model from the
 * query string. Returns the token service's result, which the response filter inherited from the
 * base wraps on success.
 */
using Gizmo.Server.Services;
using Gizmo.Server.Web.Api.Controllers;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.User.Controllers.v2
{
    [ApiVersion("2.0")]
    public sealed class AuthController : UnsecuredUserApiControllerBase
    {
        private readonly IAccessTokenService _accessTokenService;

        public AuthController(IAccessTokenService accessTokenService)
        {
            this._accessTokenService = accessTokenService;
        }

        /// <summary>
        /// These attributes document the token model on success and WebApiErrorResponse for 400 and
        /// 401; the unsecured base class declares no response types.
        /// </summary>
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(AuthTokenResultModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest, Type = typeof(WebApiErrorResponse))]
        [ProducesResponseType(StatusCodes.Status401Unauthorized, Type = typeof(WebApiErrorResponse))]
        [Route("accesstoken"), HttpGet]
        public async Task<AuthTokenResultModel> AccessToken([FromQuery] UserAccessTokenRequestModel model, CancellationToken cancellationToken)
        {
            // Errors from the token service propagate to the API exception filter, which turns
            // them into the JSON error response.
            var result = await _accessTokenService.AccessToken(model, cancellationToken);
            return result;
        }

        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(AuthTokenResultModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest, Type = typeof(WebApiErrorResponse))]
        [ProducesResponseType(StatusCodes.Status401Unauthorized, Type = typeof(WebApiErrorResponse))]
        [Route("accesstoken/refresh"), HttpGet]
        public async Task<AuthTokenResultModel> AccessTokenRefresh([FromQuery] UserAccessTokenRefreshRequestModel model, CancellationToken cancellationToken)
        {
            // Same flow as AccessToken, taking the refresh request model instead.
            var result = await _accessTokenService.AccessTokenRefresh(model, cancellationToken);
            return result;
        }
    }
}
