/*
 * Exposes version 2.0 endpoints that start and complete email and mobile phone verifications, all
 * handled by the injected VerificationsService. Starting comes in two forms: one takes the user id
 * from the path, the other uses CurrentUserId from the base class. Completion takes a token and a
 * confirmation code from the path, passes no user id, and returns the service's result code. Each
 * action awaits the service with ConfigureAwait(false) and returns its result unchanged.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class VerificationsController : SecuredApiControllerBase
    {
        private readonly VerificationsService _verificationsService;

        public VerificationsController(VerificationsService verificationsService)
        {
            _verificationsService = verificationsService;
        }

        /// <summary>
        /// The target user is chosen by the caller through the path, not taken from the current
        /// user.
        /// </summary>
        [Route("email/{userId:int}/{emailAddress}")]
        [HttpPost]
        public async Task<VerificationStartResultModelEmail> VerifyEmailStartAsync(int userId, string emailAddress,
            CancellationToken cancellationToken)
        {
            var verify = await _verificationsService.EmailVerificationStartAsync(userId, emailAddress, cancellationToken).ConfigureAwait(false);

            return verify;
        }

        /// <summary>
        /// GetValueOrDefault turns a missing CurrentUserId into 0, and that 0 is what the service
        /// receives.
        /// </summary>
        [Route("email/{emailAddress}")]
        [HttpPost]
        public async Task<VerificationStartResultModelEmail> VerifyCurrentUserEmailStartAsync(string emailAddress,
            CancellationToken cancellationToken)
        {
            var verify = await _verificationsService.EmailVerificationStartAsync(CurrentUserId.GetValueOrDefault(), emailAddress, cancellationToken).ConfigureAwait(false);

            return verify;
        }

        /// <summary>
        /// Only the token and confirmation code are forwarded; the user is not part of this route.
        /// </summary>
        [HttpPost]
        [Route("email/{token}/{confirmationCode}/complete")]
        public async Task<VerificationCompleteResultCode> VerifyEmailCompleteAsync(string token, string confirmationCode,
            CancellationToken cancellationToken)
        {
            var result = await _verificationsService.EmailVerificationCompleteAsync(token, confirmationCode, cancellationToken).ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// Delivery is fixed to SMS, so this endpoint offers no other confirmation method.
        /// </summary>
        [Route("mobilephone/{userId:int}/{mobilePhoneNumber}")]
        [HttpPost]
        public async Task<VerificationStartResultModelMobilePhone> VerifyMobilePhoneStart(int userId, string mobilePhoneNumber, CancellationToken cancellationToken)
        {
            var verify = await _verificationsService.MobileVerificationStartAsync(userId, mobilePhoneNumber, ConfirmationCodeDeliveryMethod.SMS, cancellationToken).ConfigureAwait(false);

            return verify;

        }

        /// <summary>
        /// Uses the same 0 fallback for a missing CurrentUserId as the email variant, again with
        /// SMS delivery.
        /// </summary>
        [Route("mobilephone/{mobilePhoneNumber}")]
        [HttpPost]
        public async Task<VerificationStartResultModelMobilePhone> VerifyCurrentUserMobilePhoneStart(string mobilePhoneNumber, CancellationToken cancellationToken)
        {
            var verify= await _verificationsService.MobileVerificationStartAsync(CurrentUserId.GetValueOrDefault(), mobilePhoneNumber, ConfirmationCodeDeliveryMethod.SMS, cancellationToken).ConfigureAwait(false);

            return verify;
        }

        /// <summary>
        /// Mirrors email completion: the token and code from the path go to the mobile completion
        /// method, and its result code is returned.
        /// </summary>
        [HttpPost]
        [Route("mobilephone/{token}/{confirmationCode}/complete")]
        public async Task<VerificationCompleteResultCode> VerifyMobilePhoneCompleteAsync(string token, string confirmationCode,
            CancellationToken cancellationToken)
        {
            var result = await _verificationsService.MobileVerificationCompleteAsync(token, confirmationCode, cancellationToken).ConfigureAwait(false);

            return result;
        }
    }
}
