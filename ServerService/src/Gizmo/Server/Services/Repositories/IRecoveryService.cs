/*
 * Contract for password recovery, split into start calls by email or by mobile and a completion
 * call taking token, confirmation code and password.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IRecoveryService
    {
        /// <summary>
        /// Its cancellation token has no default value, unlike every other member here.
        /// </summary>
        Task<PasswordRecoveryStartResultModelByEmail> PasswordStartByEmailAsync(string userNameEmailOrMobile, CancellationToken cancellationToken);
        Task<PasswordRecoveryStartResultModelByMobile> PasswordStartByMobileAsync(string userNameEmailOrMobile, ConfirmationCodeDeliveryMethod confirmationCodeDeliveryMethod = default, CancellationToken cancellationToken = default);
        Task<PasswordRecoveryCompleteResultCode> PasswordCompleteAsync(string token, string confirmationCode, string password, CancellationToken cancellationToken = default);
    }
}
