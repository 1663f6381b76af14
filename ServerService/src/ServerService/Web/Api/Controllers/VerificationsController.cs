/*
 * Starts and completes email and mobile phone verification by passing route values to
 * VerificationsService and returning its results. Each start endpoint has two forms. The operator
 * form names the user by id, and the other form takes the user id of the caller from
 * CurrentUserId. Starting returns a result model, while completing passes a token and confirmation
 * code from the route and returns a result code. The start endpoints accept basic or token
 * authentication.
 */
using Gizmo;
using Gizmo.Server.Services.Repositories;
using Gizmo.Server.Web.Api.Controllers;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ServerService.Web.Api.Controllers
{
    [ApiVersion("1.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class VerificationsController : SecuredApiControllerBase
    {
        /// <summary>
        /// Does all verification work; the actions here only forward route values to it and return
        /// its results.
        /// </summary>
        private readonly VerificationsService _verificationsService;
        public VerificationsController(
            VerificationsService verificationsService)
        {
            _verificationsService = verificationsService;
        }

        /// <summary>
        /// userId must be numeric or this route does not match, and only operators may start
        /// verification for a user named by id.
        /// </summary>
        [Route("email/{userId:int}/{emailAddress}")]
        [HttpPost]
        [Authorize(
            Roles = $"{Gizmo.DAL.Entities.User.OperatorRoleName}",
            AuthenticationSchemes = $"{ConfigurationConstants.AuthenticationBasicSchemeName},{ConfigurationConstants.AuthenticationTokenSchemeName}")]

        public async Task<VerificationStartResultModelEmail> VerifyEmailStartAsync(
            [FromRoute] int userId,
            [FromRoute] string emailAddress,
            CancellationToken cancellationToken)
        {
            VerificationStartResultModelEmail retVal =
                await _verificationsService.EmailVerificationStartAsync(
                                                userId,
                                                emailAddress,
                                                cancellationToken);
            return retVal;
        }

        [Route("email/{emailAddress}")]
        [HttpPost]
        [Authorize(
            Roles = $"{Gizmo.DAL.Entities.User.UserRoleName}," +
            $"{Gizmo.DAL.Entities.User.OperatorRoleName}",
            AuthenticationSchemes = $"{ConfigurationConstants.AuthenticationBasicSchemeName},{ConfigurationConstants.AuthenticationTokenSchemeName}")]

        public async Task<VerificationStartResultModelEmail> VerifyCurrentUserEmailStartAsync(
            [FromRoute] string emailAddress,
            CancellationToken cancellationToken)
        {
            // GetValueOrDefault passes 0 when CurrentUserId has no value, and the service decides
            // how to handle that.
            VerificationStartResultModelEmail retVal =
                await _verificationsService.EmailVerificationStartAsync(
                                                CurrentUserId.GetValueOrDefault(),
                                                emailAddress,
                                                cancellationToken);
            return retVal;
        }

        /// <summary>
        /// This completion action has no Authorize attribute of its own. Token and confirmationCode
        /// are passed to the service as given.
        /// </summary>
        [HttpPost]
        [Route("email/{token}/{confirmationCode}/complete")]

        public async Task<VerificationCompleteResultCode> VerifyEmailCompleteAsync(
            [FromRoute] string token,
            [FromRoute] string confirmationCode,
            CancellationToken cancellationToken)
        {
            VerificationCompleteResultCode retVal =
                await _verificationsService.EmailVerificationCompleteAsync(token, confirmationCode, cancellationToken);

            return retVal;
        }

        [Route("mobilephone/{userId:int}/{mobilePhoneNumber}")]
        [Authorize(
            Roles = $"{Gizmo.DAL.Entities.User.OperatorRoleName}",
            AuthenticationSchemes = $"{ConfigurationConstants.AuthenticationBasicSchemeName},{ConfigurationConstants.AuthenticationTokenSchemeName}")]
        [HttpPost]
        public async Task<VerificationStartResultModelMobilePhone> VerifyMobilePhoneStart(
            [FromRoute] int userId,
            [FromRoute] string mobilePhoneNumber,
            CancellationToken cancellationToken)
        {
            // Both mobile start endpoints always ask for the confirmation code to be delivered by
            // SMS.
            VerificationStartResultModelMobilePhone retVal =
                await _verificationsService.MobileVerificationStartAsync(
                                userId,
                                mobilePhoneNumber,
                                ConfirmationCodeDeliveryMethod.SMS,
                                cancellationToken);

            return retVal;
        }

        [Route("mobilephone/{mobilePhoneNumber}")]
        [Authorize(
            Roles = $"{Gizmo.DAL.Entities.User.UserRoleName}," +
            $"{Gizmo.DAL.Entities.User.OperatorRoleName}",
            AuthenticationSchemes = $"{ConfigurationConstants.AuthenticationBasicSchemeName},{ConfigurationConstants.AuthenticationTokenSchemeName}")]
        [HttpPost]
        public async Task<VerificationStartResultModelMobilePhone> VerifyCurrentUserMobilePhoneStart(
            [FromRoute] string mobilePhoneNumber,
            CancellationToken cancellationToken)
        {
            // Same fallback to 0 as the email variant when CurrentUserId has no value.
            VerificationStartResultModelMobilePhone retVal =
                await _verificationsService.MobileVerificationStartAsync(
                                CurrentUserId.GetValueOrDefault(),
                                mobilePhoneNumber,
                                ConfirmationCodeDeliveryMethod.SMS,
                                cancellationToken);

            return retVal;
        }

        [HttpPost]
        [Route("mobilephone/{token}/{confirmationCode}/complete")]

        public async Task<VerificationCompleteResultCode> VerifyMobilePhoneCompleteAsync(
            [FromRoute] string token,
            [FromRoute] string confirmationCode,
            CancellationToken cancellationToken)
        {
            // Mirrors the email completion but calls the mobile completion method.
            VerificationCompleteResultCode retVal =
                await _verificationsService.MobileVerificationCompleteAsync(token, confirmationCode, cancellationToken);

            return retVal;
        }
    }
}
