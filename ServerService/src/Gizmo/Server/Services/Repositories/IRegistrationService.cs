/*
 * Contract for account creation, split into start calls by mobile phone or email and completion
 * calls that either take a token or do not.
 */
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IRegistrationService
    {
        Task<AccountCreationResultModelByMobilePhone> AccountCreationByMobilePhoneStartAsync(string mobilePhoneNumber, ConfirmationCodeDeliveryMethod confirmationCodeDeliveryMethod = default, CancellationToken cancellationToken = default);
        Task<AccountCreationResultModelByEmail> AccountCreationByEmailStartAsync(string emailAddress, CancellationToken cancellationToken = default);
		/// <summary>
		/// The token completion overloads differ only in profile type: a UserMember entity here, a
		/// UserProfileModelCreate model below; password and agreement states default to null.
		/// </summary>
		Task<AccountCreationCompleteResultModelByToken> AccountCreationCompleteByTokenAsync(string token, UserMember profile, string password = null, List<UserAgreementModelState> agreementStates=null);
		Task<AccountCreationCompleteResultModelByToken> AccountCreationCompleteByTokenAsync(string token, UserProfileModelCreate userProfile, string password = null, List<UserAgreementModelState> agreementStates=null);
		/// <summary>
		/// Without a token the password has no default, and none of the completion calls take a
		/// cancellation token.
		/// </summary>
		Task<AccountCreationCompleteResultModel> AccountCreationCompleteAsync(UserMember profile, string password, List<UserAgreementModelState> agreementStates=null);
		Task<AccountCreationCompleteResultModel> AccountCreationCompleteAsync(UserProfileModelCreate userProfile, string password, List<UserAgreementModelState> agreementStates=null);
    }
}
