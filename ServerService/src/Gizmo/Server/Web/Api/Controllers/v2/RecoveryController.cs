/*
 * Handles password recovery over HTTP in two kinds of calls. Two start actions take a username and
 * differ by route, phone or email. A complete action takes a token, a confirmation code and the
 * new password. Each action receives a RecoveryService instance from dependency injection and
 * forwards to it, so the controller has no constructor or fields.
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
    public class RecoveryController : SecuredApiControllerBase
    {
        /// <summary>
        /// ASP.NET Core binds the cancellation token to the request's abort signal, so a dropped
        /// connection can cancel the service call.
        /// </summary>
        [HttpPost]
        [Route("password/{username}/phone")]
        public Task<PasswordRecoveryStartResultModelByMobile> PasswordByMobileAsync(
                                                                        string username,
                                                                        [FromServices] RecoveryService service,
                                                                        CancellationToken cancellationToken)
        {
            return service.PasswordStartByMobileAsync(username, cancellationToken: cancellationToken);

        }

        [HttpPost]
        [Route("password/{username}/email")]
        public Task<PasswordRecoveryStartResultModelByEmail> PasswordByEmailAsync(
                                                                        string username,
                                                                        [FromServices] RecoveryService service,
                                                                        CancellationToken cancellationToken)
        {
            return service.PasswordStartByEmailAsync(username, cancellationToken: cancellationToken);

        }

        /// <summary>
        /// token and confirmationCode come from the path. newPassword is not in the route template,
        /// so model binding takes it from another part of the request, such as the query string.
        /// </summary>
        [HttpPost]
        [Route("password/{token}/{confirmationCode}/complete")]
        public Task<PasswordRecoveryCompleteResultCode> CompleteAsync(
                                                                        string token,
                                                                        string confirmationCode,
                                                                        string newPassword,
                                                                        [FromServices] RecoveryService service,
                                                                        CancellationToken cancellationToken)
        {
            return service.PasswordCompleteAsync(token, confirmationCode, newPassword, cancellationToken: cancellationToken);

        }

    }
}
