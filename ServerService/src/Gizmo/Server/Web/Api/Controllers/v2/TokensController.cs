/*
 * Checks whether a token is valid over API version 2.0 by handing its route values to
 * TokenService.
 */
using Gizmo.Server.Services.Repositories;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route(Gizmo.Shared.Constants.WebApiDefaultRouteTemplate)]
    public sealed class TokensController : SecuredApiControllerBase
    {
        /// <summary>
        /// Check is token valid.
        /// </summary>
        /// <param name="token">Token.</param>
        /// <param name="confirmationCode">Confirmation code.</param>
        /// <param name="tokenType">Token type</param>
        /// <param name="tokenService">Token service</param>
        [AllowAnonymous]
        [Route("{token}/{confirmationCode}/{tokenType}/valid")]
        [HttpGet]
        public Task<bool> IsValidAsync(string token, string confirmationCode, TokenType tokenType, [FromServices] TokenService tokenService, CancellationToken cancellationToken)
        {
            // AllowAnonymous bypasses authorization applied to the controller, so callers without
            // credentials can reach this check. TokenService is resolved per request through
            // [FromServices] instead of the constructor, and its answer is returned as is.
            return tokenService.IsValidAsync(token, confirmationCode, tokenType, cancellationToken);
        }
    }
}
