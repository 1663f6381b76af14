using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Api.User.Controllers.v2
{
    /// <summary>
    /// Controller providing services to verify user properties, email and mobile phone number.
    /// </summary>
    [ApiVersion("2.0")]
    public class VerificationsController : SecuredUserApiControllerBase
    {
        /// <summary>
        /// Depends on the concrete service type rather than an interface, so the concrete type must
        /// be registered for injection.
        /// </summary>
        private readonly VerificationsService _verificationsService;

        public VerificationsController(VerificationsService verificationsService)
        {
            this._verificationsService = verificationsService;
        }

        /// <summary>
        /// Start the verification process of the email address for the current user.
        /// </summary>
        /// <param name="emailAddress">The email address to verify</param>
        /// <param name="cancellationToken">Request abortion notification.</param>
        [Route("email/{emailAddress}"), HttpPost]
        public async Task<VerificationStartResultModelEmail> VerifyCurrentUserEmailStartAsync(string emailAddress, CancellationToken cancellationToken)
        {
            // GetValueOrDefault turns a missing or unparseable user claim into 0 instead of
            // throwing, unlike the assistance controller; the service receives 0 in that case.
            var result = await _verificationsService.EmailVerificationStartAsync(CurrentUserId.GetValueOrDefault(), emailAddress, cancellationToken);
            return result;
        }

        /// <summary>
        /// Complete the email verification process.
        /// </summary>
        /// <param name="token">The token associated with the email verification.</param>
        /// <param name="confirmationCode">The confirmation code.</param>
        /// <param name="cancellationToken">Check if the request is aborted.</param>
        /// <remarks>token and confirmationCode are necessary.</remarks>
        [HttpPost, Route("email/{token}/{confirmationCode}/complete")]
        public async Task<VerificationCompleteResultCode> VerifyEmailCompleteAsync(string token, string confirmationCode, CancellationToken cancellationToken)
        {
            // Completion does not use the current user; the token and confirmation code alone
            // identify the verification, both taken from the route.
            var result = await _verificationsService.EmailVerificationCompleteAsync(token, confirmationCode, cancellationToken);
            return result;
        }

        /// <summary>
        /// Start the verification process of the mobile phone number for the current user.
        /// </summary>
        /// <param name="mobilePhoneNumber">The mobile phone number to verify</param>
        /// <param name="cancellationToken">Request abortion notification.</param>
        [Route("mobilephone/{mobilePhoneNumber}"), HttpPost]
        public async Task<VerificationStartResultModelMobilePhone> VerifyCurrentUserMobilePhoneStart(string mobilePhoneNumber, CancellationToken cancellationToken)
        {
            // The delivery method is fixed to Default; callers of this endpoint cannot choose how
            // the code is sent.
            var result = await _verificationsService.MobileVerificationStartAsync(CurrentUserId.GetValueOrDefault(), mobilePhoneNumber, ConfirmationCodeDeliveryMethod.Default, cancellationToken);
            return result;
        }

        /// <summary>
        /// Complete the moble phone verification process.
        /// </summary>
        /// <param name="token">The token associated with the mobile phone verification.</param>
        /// <param name="confirmationCode">The confirmation code.</param>
        /// <param name="cancellationToken">Check if the request is aborted.</param>
        /// <remarks>token and confirmationCode are necessary.</remarks>
        [HttpPost, Route("mobilephone/{token}/{confirmationCode}/complete")]
        public async Task<VerificationCompleteResultCode> VerifyMobilePhoneCompleteAsync(string token, string confirmationCode, CancellationToken cancellationToken)
        {
            // As with email, the current user is not passed; completion relies only on the route
            // token and code.
            var result = await _verificationsService.MobileVerificationCompleteAsync(token, confirmationCode, cancellationToken);
            return result;
        }
    }
}
