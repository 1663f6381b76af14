/*
 * Resolves one user from a string that may be a username, an email address or a mobile phone
 * number, and reports which recovery channels that user can use. RecoveryMethodGetAsync first
 * calls FindUserAsync, then checks the found email and phone to build a flags value. FindUserAsync
 * tries username, email and phone in that order and stops at the first match. Each method opens
 * its own non-proxy database context from the injected provider and disposes it on return.
 */
using SharedLib;
using System;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Gizmo.Server.Services.Repositories
{
    [Register(typeof(IUsersService))]
    public sealed class UsersService : IUsersService
    {
        private readonly IGizmoDbContextProviderConcrete _dbContextProvider;
        private readonly ILogger<UsersService> _logger;

        public UsersService(IGizmoDbContextProviderConcrete dbContextProvider, ILogger<UsersService> logger)
        {
            _dbContextProvider = dbContextProvider;
            _logger = logger;
        }

        public async Task<UserRecoveryMethodGetResultModel> RecoveryMethodGetAsync(string userNameEmailOrMobile, CancellationToken cancellationToken = default)
        {
            try
            {
                // FindUserAsync throws ArgumentNullException for blank input, and the catch below
                // turns that into an Error result rather than UserNotFound.
                var userMatchResult = await FindUserAsync(userNameEmailOrMobile, cancellationToken);

                if (!userMatchResult.IsSuccess)
                {
                    return new UserRecoveryMethodGetResultModel { Result = UserRecoverMethodGetResultCode.UserNotFound };
                }

                using var dbContextScopeFactory = _dbContextProvider.GetDbNonProxyContext();

                // Flags start empty and are OR-ed, so a user with both a valid phone and a valid
                // email gets Mobile | Email, and a user with neither stays None.
                var recoveryMethod = UserRecoveryMethod.None;

                // The stored phone is checked again because the value on record may not parse, and
                // the parsed number is discarded.
                if (!string.IsNullOrWhiteSpace(userMatchResult.MobilePhone) && Validaton.IsValidMobilePhoneWithParse(userMatchResult.MobilePhone, String.Empty, out string _))
                {
                    recoveryMethod |= UserRecoveryMethod.Mobile;
                }
                
                if (!string.IsNullOrWhiteSpace(userMatchResult.Email) && Validaton.IsValidEmailAddress(userMatchResult.Email))
                {
                    recoveryMethod |= UserRecoveryMethod.Email;
                }

                return new UserRecoveryMethodGetResultModel { RecoveryMethod = recoveryMethod };
            }
            catch(Exception ex)
            {
                // The exception is logged and a plain Error code is returned, so callers never see
                // it.
                _logger.LogError(ex, "Error getting recovery method.");

                return new UserRecoveryMethodGetResultModel { Result = UserRecoverMethodGetResultCode.Error };
            }
        }

        public async Task<UserMatchResult> FindUserAsync(string userNameEmailOrMobile, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(userNameEmailOrMobile))
            {
                throw new ArgumentNullException(nameof(userNameEmailOrMobile));
            }

            using var dbContextScopeFactory = _dbContextProvider.GetDbNonProxyContext();

            // match records which lookup produced the result, and it is only returned when a user
            // was actually found.
            var match = UserMatchType.Username;
            var users = dbContextScopeFactory.UsersMember;

            // Both sides are lowered, so "Alice" matches a stored "alice".
            var result = await users
              .Where(user => user.Username.ToLower() == userNameEmailOrMobile.ToLower())
              .Select(user => new { user.Id, user.Username, user.Email, user.MobilePhone, user.IsDeleted, user.IsDisabled })
              .FirstOrDefaultAsync(cancellationToken);

            // The email lookup runs only when no username matched and the input is a valid email,
            // so a username wins over another user's email.
            if (result == null && Validaton.IsValidEmailAddress(userNameEmailOrMobile))
            {
                result = await users
                .Where(user => user.Email.ToLower() == userNameEmailOrMobile.ToLower())
                .Select(user => new { user.Id, user.Username, user.Email, user.MobilePhone, user.IsDeleted, user.IsDisabled })
                .FirstOrDefaultAsync(cancellationToken);

                match = UserMatchType.Email;
            }

            if (result is null && Validaton.IsValidMobilePhoneWithParse(userNameEmailOrMobile, String.Empty, out string exactMobilePhone))
            {
                // Matching is by suffix of the parsed number, so a stored number with extra
                // leading digits, such as a country prefix, still matches.
                var usersMatchingMobilePhone = users.Where(user => user.MobilePhone.EndsWith(exactMobilePhone));

                // With more than one suffix match no user is selected; with zero or one,
                // FirstOrDefaultAsync returns that user or null.
                if (await usersMatchingMobilePhone.CountAsync(cancellationToken) > 1)
                {
                    match = UserMatchType.Multiple;
                }
                else
                {
                    result = await usersMatchingMobilePhone
                   .Select(user => new { user.Id, user.Username, user.Email, user.MobilePhone, user.IsDeleted, user.IsDisabled })
                   .FirstOrDefaultAsync(cancellationToken);

                    match = UserMatchType.MobilePhone;
                }
            }

            if (result != null)
            {
                return new UserMatchResult
                {
                    Email = result.Email,
                    Match = match,
                    Username = result.Username,
                    MobilePhone = result.MobilePhone,
                    UserId = result.Id,
                    IsDeleted = result.IsDeleted,
                    IsDisabled = result.IsDisabled
                };
            }

            // Reached when every lookup failed, and only Match is set.
            return new UserMatchResult { Match = UserMatchType.None };
        }
    }
}
