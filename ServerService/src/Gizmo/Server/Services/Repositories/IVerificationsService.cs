/*
 * Contract for email and mobile phone verification: state lookups, start calls tied to a user id,
 * and completion calls taking a token and confirmation code.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IVerificationsService
    {
        Task<UserModelVerificationState> EmailVerificationStateInfoGetAsync(string emailAddress, CancellationToken cancellationToken = default);
        /// <summary>
        /// Unlike the email lookup, the mobile lookup takes the number and a country calling code
        /// as separate strings.
        /// </summary>
        Task<UserModelVerificationState> MobliePhoneVerificationStateInfoGetAsync(string mobilePhoneNumber, string countryCallingCode, CancellationToken cancellationToken = default);
        Task<VerificationStartResultModelEmail> EmailVerificationStartAsync(int userId, string emailAddress, CancellationToken cancellationToken = default);
        Task<VerificationCompleteResultCode> EmailVerificationCompleteAsync(string token, string confirmationCode, CancellationToken cancellationToken = default);
        /// <summary>
        /// Only the mobile start lets the caller choose a confirmation code delivery method,
        /// defaulting to the enum's default value.
        /// </summary>
        Task<VerificationStartResultModelMobilePhone> MobileVerificationStartAsync(int userId, string mobilePhoneNumber, ConfirmationCodeDeliveryMethod confirmationCodeDeliveryMethod = default, CancellationToken cancellationToken = default);
        Task<VerificationCompleteResultCode> MobileVerificationCompleteAsync(string token, string confirmationCode, CancellationToken cancellationToken = default);
    }
}
