/*
 * Starts and completes e-mail and mobile phone verifications for users, and reports the
 * verification state of an address. A start call checks the address and the user, then saves a new
 * Token (random value, generated confirmation code, 30-minute expiry) together with a verification
 * row that points to it. It then sends the code by e-mail, SMS or flash call and returns the token
 * value and the code length. A complete call takes that token value and code, then finds and
 * disables the matching token and reads its verification inside one serializable transaction. It
 * then checks the results and writes the verified address onto the operator or member user. Start
 * and complete calls log failures and return GeneralError, and only the complete calls let
 * cancellation through; the state queries throw instead.
 */
#region Using Directives
using System;
using System.Data;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using System.Threading;
using System.Threading.Tasks;
using Gizmo.DAL.Entities;
using Gizmo.DAL.Contexts;
using Gizmo.Web.Api.Models;
using SharedLib;
using SharedLib.Configuration;
using Gizmo.Server;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Models;
using Gizmo.Server.Services;
using Gizmo.Server.Web.View.Models;
using Gizmo.SmsProviders;
#endregion

namespace Gizmo.Server.Services.Repositories
{
    /// <summary>
    /// Every public method opens its own database contexts from the provider and disposes them
    /// before returning, so the class itself keeps no per-request state between calls.
    /// </summary>
    [Register(new Type[] { typeof(IVerificationsService) })]
    public sealed class VerificationsService : IVerificationsService
    {
        #region Private Fields
        // Source of the non-proxy DbContext instances; each context here is short-lived, and a
        // start call uses several contexts in sequence rather than one.
        private readonly IGizmoDbContextProviderConcrete _dbContextProvider;
        private readonly IEventSource _eventSource;
        private readonly EmailDeliveryService _emailDeliveryService;
        private readonly TemplatesService _templatesService;
        // Read through CurrentValue on each start call, so a change to the confirmation code
        // length or character set takes effect for the next verification without a restart.
        private readonly IOptionsMonitor<ClientGeneralConfig> _clientOptions;
        // Database log that receives every caught failure in addition to the ILogger entry, under
        // LogCategories.User.
        private readonly IDatabaseLogService _logService;
        private readonly ILogger<VerificationsService> _logger;
        // Holds the IServiceProvider passed to the constructor despite its name; it is read
        // through the ServiceProvider property to create a scope for the SMS gateway options and
        // to resolve SMSProviderService.
        private readonly IServiceProvider _databaseLogService;
        #endregion

        #region Constructors

        // Only stores the injected services; nothing is validated or resolved until a method runs.
        public VerificationsService(IGizmoDbContextProviderConcrete dbContextProvider,
                                    IEventSource eventSource,
                                    EmailDeliveryService emailDeliveryService, TemplatesService templatesService,
                                    IOptionsMonitor<ClientGeneralConfig> clientOptions, IDatabaseLogService databaseLogService,
                                    ILogger<VerificationsService> logger, IServiceProvider serviceProvider)
        {
            _dbContextProvider = dbContextProvider;
            _eventSource = eventSource;
            _emailDeliveryService = emailDeliveryService;
            _templatesService = templatesService;
            _clientOptions = clientOptions;
            _logService = databaseLogService;
            _logger = logger;
            _databaseLogService = serviceProvider;
        }

        #endregion

        #region Private properties
        // Accessor for the typed logger used in the catch blocks.
        private ILogger<VerificationsService> Logger { get { return _logger; } }
        // Exposes the IServiceProvider kept in _databaseLogService; mobile verification start is
        // the only caller.
        private IServiceProvider ServiceProvider { get { return _databaseLogService; } }
        #endregion

        #region Public Methods

        // Builds the state from four separate queries, so the flags are independent: an address
        // with one expired pending row and one older OK row reports IsVerificationExpired,
        // IsVerified and IsVerificationPending all true. Blank input throws ArgumentNullException
        // instead of returning a state.
        public async Task<UserModelVerificationState> EmailVerificationStateInfoGetAsync(string emailAddress, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(emailAddress))
            {
                throw new ArgumentNullException(nameof(emailAddress));
            }

            using (var dbContext = _dbContextProvider.GetDbNonProxyContext())
            {
                // Matches on exact equality with the stored e-mail, so the caller's casing and
                // spacing are compared as given by the database collation.
                var query = dbContext
                            .EmailVerifications
                            .Where(vr => vr.Email == emailAddress)
                            .AsQueryable();

                var state = new UserModelVerificationState();

                // IsAssigned only looks at member users; an address held by an operator does not
                // set it.
                state.IsAssigned = await dbContext
                                         .UsersMember
                                         .AnyAsync(user => user.Email == emailAddress, cancellationToken);

                // Counts a row as expired when its token expiry is at or before the current
                // InternalDate time, whatever the row's status.
                state.IsVerificationExpired = await query.AnyAsync(vr => vr.Token.Expires <= InternalDate.Now, cancellationToken);
                state.IsVerified = await query.AnyAsync(vr => vr.Status == VerificationStatus.OK, cancellationToken);
                state.IsVerificationPending = await query.AnyAsync(vr => vr.Status == VerificationStatus.Pending, cancellationToken);

                return state;
            }
        }

        // Same flag logic as the e-mail version, but the number is first parsed against the
        // country calling code and all matching uses the parsed result.
        public async Task<UserModelVerificationState> MobliePhoneVerificationStateInfoGetAsync(string mobilePhoneNumber, string countryCallingCode, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(mobilePhoneNumber))
            {
                throw new ArgumentNullException(nameof(mobilePhoneNumber));
            }

            // A number that fails parsing throws ArgumentException carrying the parameter name as
            // its message, not a result state.
            if (!Validaton.IsValidMobilePhoneWithParse(mobilePhoneNumber, countryCallingCode, out var exactMobilePhoneNumber))
            {
                throw new ArgumentException(nameof(mobilePhoneNumber));
            }

            using (var dbContext = _dbContextProvider.GetDbNonProxyContext())
            {
                // EndsWith lets a stored number that carries extra leading characters still match,
                // as long as it ends with the parsed number.
                var query = dbContext
                            .MobilePhoneVerifications
                            .Where(vr => vr.PhoneNumber.EndsWith(exactMobilePhoneNumber))
                            .AsQueryable();

                var state = new UserModelVerificationState();

                // Like the e-mail query, only member users are checked, and the same suffix match
                // is used on their MobilePhone.
                state.IsAssigned = await dbContext
                                         .UsersMember
                                         .AnyAsync(user => user.MobilePhone.EndsWith(exactMobilePhoneNumber), cancellationToken);

                state.IsVerificationExpired = await query.AnyAsync(vr => vr.Token.Expires <= InternalDate.Now, cancellationToken);
                state.IsVerified = await query.AnyAsync(vr => vr.Status == VerificationStatus.OK, cancellationToken);
                state.IsVerificationPending = await query.AnyAsync(vr => vr.Status == VerificationStatus.Pending, cancellationToken);

                return state;
            }
        }

        // Order matters: the token and verification row are saved before the e-mail is sent, so a
        // send failure still leaves a stored, unused token. The caller receives the token value
        // plus the code length, never the code itself.
        public async Task<VerificationStartResultModelEmail> EmailVerificationStartAsync(int userId, string emailAddress, System.Threading.CancellationToken cancellationToken = default)
        {
            // Declared outside the try so the catch path can still report whatever token was
            // created before the failure.
            Token tokenEntity = null;

            try
            {
                // Early exits return a result code without touching the database or the mail
                // service.
                if (!Validaton.IsValidEmailAddress(emailAddress))
                {
                    return EmailVerificationResult(emailAddress, VerificationStartResultCode.InvalidAddress);
                }

                using (var dbContext = _dbContextProvider.GetDbNonProxyContext())
                {
                    // Existence is checked in its own context, which is disposed before the token
                    // is created.
                    if (!dbContext.Users.Where(user => user.Id == userId).Any())
                    {
                        return EmailVerificationResult(emailAddress, VerificationStartResultCode.UserNotFound);
                    }
                }

                // Checked before any token is created, so an unavailable mail service leaves no
                // rows behind.
                if (!_emailDeliveryService.CanDispatch)
                {
                    return EmailVerificationResult(emailAddress, VerificationStartResultCode.EmailProviderNotAvailable);
                }

                // Both values come from the client configuration, so the code length reported in
                // the result follows whatever length is configured at the time of the call.
                var CONFIRMATION_CODE_LEN = _clientOptions.CurrentValue.ConfirmationCodeLength;
                var CONFIRMATION_CODE_CHARACTERS = _clientOptions.CurrentValue.ConfirmationCodeCharacters;

                // The Guid in "N" format gives a 32-character hex string with no hyphens, and this
                // is the value the caller later passes to EmailVerificationCompleteAsync. Status
                // is not set here and keeps the entity's default.
                tokenEntity = new Token
                {
                    UserId = userId,
                    Type = TokenType.EmailVerification,
                    Value = Guid.NewGuid().ToString("N"),
                    ConfirmationCode = KeyGenerator.GetUniqueKey(CONFIRMATION_CODE_LEN, CONFIRMATION_CODE_CHARACTERS),
                    Expires = InternalDate.Now.AddMinutes(30)
                };

                // The verification refers to the token through its navigation property, so EF
                // inserts the token first and fills in the verification's TokenId in the same
                // SaveChanges.
                VerificationEmail ep = new VerificationEmail
                {
                    UserId = userId,
                    Email = emailAddress,
                    Token = tokenEntity,
                };

                // A fresh context adds both rows and saves them in one SaveChangesAsync, so either
                // both are stored or neither is.
                using (var cx = _dbContextProvider.GetDbNonProxyContext())
                {
                    var tokenSet = cx.Set<Token>();
                    var verificationSet = cx.Set<VerificationEmail>();

                    tokenSet.Add(tokenEntity);
                    verificationSet.Add(ep);

                    await cx.SaveChangesAsync(cancellationToken);
                }

                string SENDER_NAME = _templatesService.GetTitleTemplate(TitleTemplate.BusinessName);
                string SUBJECT = _templatesService.GetTitleTemplate(TitleTemplate.Verification);
                // The reply-to address from the mail options is preferred as sender; when it is
                // blank the account user name is used instead.
                string SENDER = _emailDeliveryService.Options.CurrentValue.ReplyToAddress;
                if (string.IsNullOrWhiteSpace(SENDER))
                {
                    SENDER = _emailDeliveryService.Options.CurrentValue.Username;
                }

                // Only the confirmation code goes into the rendered view; the token value is not
                // part of the message.
                ConfirmationCodeMessageModel model = new ConfirmationCodeMessageModel
                {
                    ConfirmationCode = tokenEntity.ConfirmationCode
                };

                var formattedMessage = await _templatesService.GetRenderedViewTemplateAsync(ViewTemplates.VerificationByEmail, model);

                // The recipient address is passed twice, once as address and once as display name.
                await _emailDeliveryService.SendAsHtmlAsync(formattedMessage, SENDER, SENDER_NAME, emailAddress, emailAddress, SUBJECT, cancellationToken);

                // Example: with a configured length of 6, CodeLength is 6 and Token is the
                // 32-character hex value.
                return EmailVerificationResult(emailAddress, VerificationStartResultCode.Success, tokenEntity.Value, tokenEntity.ConfirmationCode.Length);
            }
            catch (Exception ex)
            {
                // Every exception, cancellation included, ends up here and is logged both to
                // ILogger and to the database log.
                Logger.LogError(ex, "Email verification failed.");

                _logService.LogAddError("Email verification failed.", _logService.WrapException(ex), LogCategories.User);
            }

            // Reached only after an exception; the token value and code length are filled in when
            // the failure came after the token was built, otherwise null and 0.
            return EmailVerificationResult(emailAddress, VerificationStartResultCode.GeneralError, tokenEntity?.Value, tokenEntity?.ConfirmationCode?.Length ?? 0);
        }

        // Returns a result code for every outcome except cancellation, which is rethrown. The
        // token is consumed before the result checks run, so a matching code disables it even when
        // the call then reports expiry, a newer verification or an address in use.
        public async Task<VerificationCompleteResultCode> EmailVerificationCompleteAsync(string token, string confirmationCode, CancellationToken cancellationToken = default)
        {
            try
            {
                // A blank confirmation code is not checked here; TokenCompleteTransactionAsync
                // throws ArgumentNullException for it, and the general catch turns that into
                // GeneralError.
                if (!Validaton.IsTokenLengthValid(token))
                {
                    return VerificationCompleteResultCode.InvalidToken;
                }

                using (var cx = _dbContextProvider.GetDbNonProxyContext())
                {

                    TokenInfo tokenInfo;
                    EmailVerificationInfo emailVerificationInfo;

                    using (var transaction = cx.Database.BeginTransaction(IsolationLevel.Serializable))
                    {
                        // Only a token whose value, confirmation code and type all match is found.
                        // That token is disabled in the serializable transaction, and its pending
                        // verification is marked OK only once the e-mail is applied. A second
                        // request with the same code therefore finds the token already disabled.
                        tokenInfo = await TokenCompleteTransactionAsync(token, confirmationCode, TokenType.EmailVerification, invalidate: true, cx, cancellationToken);
                        // Passing complete false only reads the verification here; its status is
                        // set to OK further down, after the address has been written to the user.
                        emailVerificationInfo = tokenInfo != null ? await EmailVerificationCompleTransactionAsync(tokenId: tokenInfo.Id, complete: false, cx, cancellationToken) : null;

                        // Saves the staged token disable; the serializable transaction keeps a
                        // concurrent request from reading the same token as Active before this
                        // commit.
                        await cx.SaveChangesAsync(cancellationToken);

                        transaction.Commit();
                    }

                    // A wrong code, a wrong token type or an unknown token value all lead here,
                    // since the lookup needs all three to match.
                    if (tokenInfo == null)
                    {
                        return VerificationCompleteResultCode.TokenNotFound;
                    }

                    // A null Expires means the token never expires; otherwise the check compares
                    // against DateTime.Now.
                    if (tokenInfo.Expires != null && DateTime.Now >= tokenInfo.Expires)
                    {
                        return VerificationCompleteResultCode.TokenExpired;
                    }

                    // Status is the value read before the disable was staged, so Disabled here
                    // means an earlier call or other code had already disabled the token.
                    if (tokenInfo.Status == TokenStatus.Disabled)
                    {
                        return VerificationCompleteResultCode.TokenDisabled;
                    }

                    if (tokenInfo.UserId == null)
                    {
                        return VerificationCompleteResultCode.DatabaseObjectNotFound;
                    }

                    if (emailVerificationInfo == null)
                    {
                        return VerificationCompleteResultCode.DatabaseObjectNotFound;
                    }

                    var vrs = cx.Set<VerificationEmail>();

                    // Only the user's newest e-mail verification, the one with the highest Id, can
                    // be completed; an older one is rejected once a newer start has happened.
                    if (vrs.Any(v => v.UserId == emailVerificationInfo.UserId && v.Id > emailVerificationInfo.Id))
                    {
                        return VerificationCompleteResultCode.DatabaseObjectNotFound;
                    }

                    if (emailVerificationInfo.UserId == null)
                    {
                        return VerificationCompleteResultCode.DatabaseObjectNotFound;
                    }

                    // This is the status read before it is set to OK, so OK here means the
                    // verification was completed by an earlier call.
                    if (emailVerificationInfo.Status == VerificationStatus.OK)
                    {
                        return VerificationCompleteResultCode.VerificationNotPending;
                    }

                    // Captured into locals so the LINQ queries below translate them as parameters.
                    int userId = tokenInfo.UserId.Value;
                    string email = emailVerificationInfo.Email;

                    var userSet = cx.Users;

                    // A single projection tells operators from members by type test and reads the
                    // current e-mail from whichever subtype the user is. If no user row matches,
                    // the result is null and the next line throws, which ends as GeneralError.
                    var userOptionalProps = await userSet.Where(user => user.Id == userId)
                                     .Select(user => new { IsOperator = user is UserOperator, Email = user is UserOperator ? (user as UserOperator).Email : (user as UserMember).Email })
                                     .SingleOrDefaultAsync(cancellationToken);

                    if (userOptionalProps.IsOperator)
                    {
                        //Is operator
                        var operatorSet = cx.UsersOperator;
                        // The uniqueness check only covers other operators; an operator may take
                        // an address a member already uses, and the same holds for members below.
                        var members = await operatorSet.Where(user => user.Email == email && user.Id != userId).AnyAsync(cancellationToken);

                        if (members)
                        {
                            return VerificationCompleteResultCode.AddressAlreadyInUse;
                        }

                        // A stub with only Id and Email is attached and just Email is flagged
                        // modified, so the UPDATE sets that one column without loading the user.
                        var user = new UserOperator { Email = emailVerificationInfo!.Email, Id = userId };
                        cx.UsersOperator.Attach(user);
                        cx.Entry(user).Property(e => e.Email).IsModified = true;
                    }
                    else
                    {
                        //Is member
                        var members = cx.UsersMember;
                        var membersFound = await members.Where(user => user.Email == email && user.Id != userId).AnyAsync(cancellationToken);

                        if (membersFound)
                        {
                            return VerificationCompleteResultCode.AddressAlreadyInUse;
                        }

                        var user = new UserMember { Email = emailVerificationInfo!.Email, Id = userId };
                        cx.UsersMember.Attach(user);
                        cx.Entry(user).Property(e => e.Email).IsModified = true;
                    }

                    // Stages the OK status so that it is saved in the same SaveChangesAsync as the
                    // address change.
                    if (emailVerificationInfo.Status == VerificationStatus.Pending)
                    {
                        var verification = new VerificationEmail { Id = emailVerificationInfo.Id, Status = VerificationStatus.OK };
                        vrs.Attach(verification);
                        cx.Entry(verification).Property(e => e.Status).IsModified = true;
                    }

                    // This save runs outside the earlier transaction; the token is already
                    // committed as disabled, whatever happens here.
                    await cx.SaveChangesAsync(cancellationToken);

                    // Only member users raise the profile change event; it carries the e-mail read
                    // before the update as the old value and the verified address as the new one.
                    if (!userOptionalProps.IsOperator)
                    {
                        _eventSource.RaiseUserProfileChangeEvent(new ServerService.UserEmailChangedEventArgs(userId, userOptionalProps.Email, emailVerificationInfo.Email));
                    }

                    return VerificationCompleteResultCode.Success;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Email verification completion error.");

                _logService.LogAddError("Email verification completion error.", _logService.WrapException(ex), LogCategories.User);
            }

            return VerificationCompleteResultCode.GeneralError;
        }

        // Follows the same save-then-send order as the e-mail start, but picks SMS or flash call
        // delivery. For a flash call the stored confirmation code is replaced with the one the
        // provider reports.
        public async Task<VerificationStartResultModelMobilePhone> MobileVerificationStartAsync(int userId, string mobilePhoneNumber, ConfirmationCodeDeliveryMethod confirmationCodeDeliveryMethod = ConfirmationCodeDeliveryMethod.Undefined, System.Threading.CancellationToken cancellationToken = default)
        {
            // Kept outside the try so the GeneralError result can still report the delivery method
            // chosen before a failure.
            ConfirmationCodeDeliveryMethod deliveryMethod = ConfirmationCodeDeliveryMethod.Undefined;
            Token tokenEntity = null;

            try
            {
                // Unlike the state query, this only validates the number; it does not parse it,
                // and the number is stored and dialled exactly as passed.
                if (!Validaton.IsValidMobilePhone(mobilePhoneNumber))
                {
                    return MobilePhoneVerificationResult(mobilePhoneNumber, VerificationStartResultCode.InvalidAddress, ConfirmationCodeDeliveryMethod.Undefined);
                }

                using (var dbContext = _dbContextProvider.GetDbNonProxyContext())
                {
                    if (!dbContext.Users.Where(user => user.Id == userId).Any())
                    {
                        return MobilePhoneVerificationResult(mobilePhoneNumber, VerificationStartResultCode.UserNotFound, ConfirmationCodeDeliveryMethod.Undefined);
                    }
                }

                SMSGatewayConfig providerConfig = null;

                // IOptionsSnapshot is a scoped service, so it is resolved from a new scope; this
                // yields the gateway configuration as it stands for this call.
                using (var scope = ServiceProvider.CreateScope())
                {
                    providerConfig = scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<SMSGatewayConfig>>().Value;
                }

                // Checked before the token is created, so a disabled or unconfigured gateway
                // leaves no rows behind.
                if (!providerConfig.IsEnabled || providerConfig.Current == null)
                {
                    return MobilePhoneVerificationResult(mobilePhoneNumber, VerificationStartResultCode.MobileProviderNotAvailable, ConfirmationCodeDeliveryMethod.Undefined);
                }

                int CONFIRMATION_CODE_LEN = _clientOptions.CurrentValue.ConfirmationCodeLength;
                KeyGenerationCharacters CONFIRMATION_CODE_CHARACTERS = _clientOptions.CurrentValue.ConfirmationCodeCharacters;

                // Built the same way as the e-mail token; for a flash call the generated code is
                // overwritten once the call has been placed.
                tokenEntity = new Token
                {
                    UserId = userId,
                    Type = TokenType.PhoneVerification,
                    Value = Guid.NewGuid().ToString("N"),
                    ConfirmationCode = KeyGenerator.GetUniqueKey(CONFIRMATION_CODE_LEN, CONFIRMATION_CODE_CHARACTERS), 
                    Expires = InternalDate.Now.AddMinutes(30)
                };

                VerificationMobilePhone ep = new VerificationMobilePhone
                {
                    UserId = userId,
                    PhoneNumber = mobilePhoneNumber,
                    Token = tokenEntity,
                };

                // Saves both rows in one SaveChangesAsync, with EF setting the verification's
                // TokenId from the token navigation.
                using (var cx = _dbContextProvider.GetDbNonProxyContext())
                {
                    var tokenSet = cx.Set<Token>();
                    var verificationSet = cx.Set<VerificationMobilePhone>();

                    tokenSet.Add(tokenEntity);
                    verificationSet.Add(ep);

                    await cx.SaveChangesAsync(cancellationToken);
                }

                var smsProviderService = ServiceProvider.GetRequiredService<SMSProviderService>();
                
                // The provider is chosen by the configured Current value, which the earlier check
                // guarantees is not null.
                ISmsProvider smsProvider = smsProviderService.Get(providerConfig.Current.Value);

                // With no method requested, the provider decides: an SMS provider gives Text, any
                // other delivery method gives FlashCall. An explicit request is used as given,
                // even if the provider does not match it.
                if (confirmationCodeDeliveryMethod == ConfirmationCodeDeliveryMethod.Undefined)
                {
                    deliveryMethod = smsProvider.DeliveryMethod == SMSProviderDeliveryMethod.SMS ? ConfirmationCodeDeliveryMethod.Text : ConfirmationCodeDeliveryMethod.FlashCall;
                }
                else
                {
                    deliveryMethod = confirmationCodeDeliveryMethod;
                }

                if (deliveryMethod == ConfirmationCodeDeliveryMethod.Text)
                {
                    string SENDER = _templatesService.GetTitleTemplate(TitleTemplate.BusinessName);
                    string formattedMessage = await _templatesService.GetTextTemplateAsync(TextTemplates.VerificationByMobile, cancellationToken);
                    string TEXT_MESSAGE = formattedMessage;
                    // The text template is used as a composite format string, so its {0}
                    // placeholder receives the confirmation code; for example, the template "Code:
                    // {0}" with code 482913 becomes "Code: 482913".
                    TEXT_MESSAGE = string.Format(TEXT_MESSAGE, tokenEntity.ConfirmationCode);

                    await smsProvider.SendSmsAync(SENDER, mobilePhoneNumber, TEXT_MESSAGE, cancellationToken);
                }
                else if (deliveryMethod == ConfirmationCodeDeliveryMethod.FlashCall)
                {

                    // The cast throws InvalidCastException for a provider without flash call
                    // support, and that exception ends in the general catch as GeneralError.
                    FlashCallResult flashCallResult = await ((IFlashCallProvider)smsProvider).FlashCallAsync(mobilePhoneNumber, cancellationToken);

                    // tokenEntity belongs to a disposed context, so it is attached to a new one,
                    // and only ConfirmationCode is marked modified to update that column.
                    using (var cx = _dbContextProvider.GetDbNonProxyContext())
                    {
                        cx.Tokens.Attach(tokenEntity);
                        tokenEntity.ConfirmationCode = flashCallResult.Code;
                        cx.Entry(tokenEntity).Property(x => x.ConfirmationCode).IsModified = true;

                        await cx.SaveChangesAsync(cancellationToken);
                    }
                }

                // For a flash call the reported CodeLength is the length of the code returned by
                // the provider, not the configured length.
                return MobilePhoneVerificationResult(mobilePhoneNumber, VerificationStartResultCode.Success, deliveryMethod, tokenEntity.Value, tokenEntity.ConfirmationCode.Length);

            }
            catch (ProviderException providerEx)
            {
                Logger.LogError(providerEx, "Provider exception (Mobile verification). Error code: {errorCode}.", providerEx.ErrorCode);
                _logService.LogAddError("Provider error (Mobile verification).", _logService.WrapException(providerEx), LogCategories.User);
            }
            catch (SMSProviderException smsProviderEx)
            {
                // A missing provider error code is logged as "None".
                Logger.LogError(smsProviderEx, "SMS Provider exception (Mobile verification). Message: {providerMessage}. Provider error: {providerError}.", smsProviderEx.Message, smsProviderEx.ProvderErrorCode ?? "None");
                _logService.LogAddError("SMS Provider error (Mobile verification).", _logService.WrapException(smsProviderEx), LogCategories.User);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Mobile phone verification failed (Mobile verification).");
                _logService.LogAddError("Mobile phone verification failed.", _logService.WrapException(ex), LogCategories.User);
            }

            return MobilePhoneVerificationResult(mobilePhoneNumber, VerificationStartResultCode.GeneralError, deliveryMethod, tokenEntity?.Value, tokenEntity?.ConfirmationCode?.Length ?? 0);
        }

        // Same flow as e-mail completion, applied to the verification's phone number. A blank code
        // returns InvalidConfirmationCode here, before any database work, and no profile change
        // event is raised.
        public async Task<VerificationCompleteResultCode> MobileVerificationCompleteAsync(string token, string confirmationCode, CancellationToken cancellationToken = default)
        {
            try
            {
                if (!Validaton.IsTokenLengthValid(token))
                {
                    return VerificationCompleteResultCode.InvalidToken;
                }

                if (string.IsNullOrWhiteSpace(confirmationCode))
                {
                    return VerificationCompleteResultCode.InvalidConfirmationCode;
                }

                using (var cx = _dbContextProvider.GetDbNonProxyContext())
                {

                    TokenInfo tokenInfo;
                    MobilePhoneVerificationInfo mobileVerificationInfo;

                    using (var transaction = cx.Database.BeginTransaction(IsolationLevel.Serializable))
                    {
                        // This uses the same consumption rule as e-mail completion. A matching
                        // code disables the token inside the transaction, before any result
                        // checks; the verification is marked OK only once the number is applied.
                        tokenInfo = await TokenCompleteTransactionAsync(token, confirmationCode, TokenType.PhoneVerification, invalidate: true, cx, cancellationToken);
                        // Reads the phone verification linked to the token without changing its
                        // status; OK is staged later, once the number has been applied.
                        mobileVerificationInfo = tokenInfo != null ? await MobilePhoneVerificationCompleTransactionAsync(tokenId: tokenInfo.Id, complete: false, cx, cancellationToken) : null;

                        // Commits the token disable under the serializable isolation, so two
                        // concurrent requests with the same code cannot both read the token as
                        // Active.
                        await cx.SaveChangesAsync(cancellationToken);

                        transaction.Commit();
                    }

                    if (tokenInfo == null)
                    {
                        return VerificationCompleteResultCode.TokenNotFound;
                    }

                    // A null expiry never expires; an expired token has still been disabled by the
                    // transaction above.
                    if (tokenInfo.Expires != null && DateTime.Now >= tokenInfo.Expires)
                    {
                        return VerificationCompleteResultCode.TokenExpired;
                    }

                    if (tokenInfo.Status == TokenStatus.Disabled)
                    {
                        return VerificationCompleteResultCode.TokenDisabled;
                    }

                    if (tokenInfo.UserId == null)
                    {
                        return VerificationCompleteResultCode.DatabaseObjectNotFound;
                    }

                    if (mobileVerificationInfo == null)
                    {
                        return VerificationCompleteResultCode.DatabaseObjectNotFound;
                    }

                    var vrs = cx.Set<VerificationMobilePhone>();

                    // Only the user's latest phone verification can be completed; any row with a
                    // higher Id for the same user causes rejection.
                    if (vrs.Any(v => v.UserId == mobileVerificationInfo.UserId && v.Id > mobileVerificationInfo.Id))
                    {
                        return VerificationCompleteResultCode.DatabaseObjectNotFound;
                    }

                    if (mobileVerificationInfo.UserId == null)
                    {
                        return VerificationCompleteResultCode.DatabaseObjectNotFound;
                    }

                    // The status was read before this call marks it OK, so OK means it was
                    // already completed.
                    if (mobileVerificationInfo.Status == VerificationStatus.OK)
                    {
                        return VerificationCompleteResultCode.VerificationNotPending;
                    }


                    int userId = tokenInfo.UserId.Value;
                    string phoneNumber = mobileVerificationInfo.PhoneNumber;

                    var userSet = cx.Users;
                    // The projection identifies the user kind for the branch below. A missing user
                    // leaves userStatus null, which throws and ends as GeneralError.
                    var userStatus = await userSet.Where(user => user.Id == userId)
                                     .Select(user => new { IsOperator = user is UserOperator, Email = user is UserOperator ? (user as UserOperator).Email : (user as UserMember).Email })
                                     .SingleOrDefaultAsync(cancellationToken);

                   
                    if (userStatus.IsOperator)
                    {
                        //Is operator
                        var operatorSet = cx.UsersOperator;
                        // Compares the stored number exactly, unlike the suffix match in the state
                        // query.
                        var members = await operatorSet.Where(user => user.MobilePhone == phoneNumber && user.Id != userId).AnyAsync(cancellationToken);

                        if (members)
                        {
                            return VerificationCompleteResultCode.AddressAlreadyInUse;
                        }

                        // Stub attach that updates only MobilePhone for the given user Id.
                        var user = new UserOperator() { MobilePhone = mobileVerificationInfo!.PhoneNumber, Id = userId };
                        cx.UsersOperator.Attach(user);
                        cx.Entry(user).Property(e => e.MobilePhone).IsModified = true;
                    }
                    else
                    {
                        //Is member
                        var members = cx.UsersMember;
                        var membersFound = await members.Where(user => user.MobilePhone == phoneNumber && user.Id != userId).AnyAsync(cancellationToken);

                        if (membersFound)
                        {
                            return VerificationCompleteResultCode.AddressAlreadyInUse;
                        }

                        var user = new UserMember() { MobilePhone = mobileVerificationInfo!.PhoneNumber, Id = userId };
                        cx.UsersMember.Attach(user);
                        cx.Entry(user).Property(e => e.MobilePhone).IsModified = true;
                    }

                    // Staged so the OK status is saved together with the new number in the next
                    // SaveChangesAsync.
                    if (mobileVerificationInfo.Status == VerificationStatus.Pending)
                    {
                        var verification = new VerificationMobilePhone { Id = mobileVerificationInfo.Id, Status = VerificationStatus.OK };
                        vrs.Attach(verification);
                        cx.Entry(verification).Property(e => e.Status).IsModified = true;
                    }

                    await cx.SaveChangesAsync(cancellationToken);

                    return VerificationCompleteResultCode.Success;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Mobile verification completion error.");

                _logService.LogAddError("Mobile verification completion error.", _logService.WrapException(ex), LogCategories.User);
            }

            return VerificationCompleteResultCode.GeneralError;
        }
        #endregion

        #region Private Methods
        // Fills the e-mail result model; token and code length default to null and 0 for results
        // that carry no token.
        private static VerificationStartResultModelEmail EmailVerificationResult(string email, VerificationStartResultCode result, string token = null, int codeLength = 0)
        {
            return new VerificationStartResultModelEmail()
                       {
                           Email = email,
                           Result = result,
                           Token = token,
                           CodeLength = codeLength
                       };
        }

        // Fills the mobile result model; the delivery method defaults to Undefined for early
        // exits.
        private static VerificationStartResultModelMobilePhone MobilePhoneVerificationResult(string mobilePhone, VerificationStartResultCode result, ConfirmationCodeDeliveryMethod deliveryMethod = ConfirmationCodeDeliveryMethod.Undefined, string token = null, int codeLength = 0)
        {
            return new VerificationStartResultModelMobilePhone()
            {
                MobilePhone = mobilePhone,
                Result = result,
                Token = token,
                DeliveryMethod = deliveryMethod,
                CodeLength = codeLength
            };
        }

        // Loads the verification linked to a token as an EmailVerificationInfo snapshot. With
        // complete true and a Pending status it also stages an update to OK that the caller's
        // SaveChangesAsync writes. SingleOrDefaultAsync throws if more than one verification
        // references the token.
        private static async Task<EmailVerificationInfo> EmailVerificationCompleTransactionAsync(int tokenId, bool complete, DefaultDbContext cx, CancellationToken cancellationToken = default)
        {
            var verificationSet = cx.Set<VerificationEmail>();
            // The returned Status is the value before any staged change, so callers see Pending
            // even when OK has been staged.
            var emailVerificationInfo = await verificationSet.Where(e => e.TokenId == tokenId).Select(e => new EmailVerificationInfo { Id = e.Id, Status = e.Status, UserId = e.UserId, Email = e.Email }).SingleOrDefaultAsync(cancellationToken);

            if (complete && emailVerificationInfo != null && emailVerificationInfo.Status == VerificationStatus.Pending)
            {
                var p = new VerificationEmail { Id = emailVerificationInfo.Id, Status = VerificationStatus.OK };
                verificationSet.Attach(p);
                cx.Entry(p).Property(e => e.Status).IsModified = true;
            }

            return emailVerificationInfo;
        }

        // Phone counterpart of the e-mail method: it reads a MobilePhoneVerificationInfo snapshot
        // by TokenId and, only when complete is true and the status is Pending, stages the OK
        // status for the caller to save.
        private static async Task<MobilePhoneVerificationInfo> MobilePhoneVerificationCompleTransactionAsync(int tokenId, bool complete, DefaultDbContext cx, CancellationToken cancellationToken = default)
        {
            var verificationSet = cx.Set<VerificationMobilePhone>();
            var mobileVerificationInfo = await verificationSet.Where(e => e.TokenId == tokenId).Select(e => new MobilePhoneVerificationInfo { Id = e.Id, Status = e.Status, UserId = e.UserId, PhoneNumber = e.PhoneNumber }).SingleOrDefaultAsync(cancellationToken);

            if (complete && mobileVerificationInfo != null && mobileVerificationInfo.Status == VerificationStatus.Pending)
            {
                var p = new VerificationMobilePhone { Id = mobileVerificationInfo.Id, Status = VerificationStatus.OK };
                verificationSet.Attach(p);
                cx.Entry(p).Property(e => e.Status).IsModified = true;
            }

            return mobileVerificationInfo;
        }

        // Consumes a token in two queries, first finding the Id of the token whose value,
        // confirmation code and type all match, then reading its details. The disable is only
        // staged; it reaches the database when the caller saves, inside the caller's transaction.
        private static async Task<TokenInfo> TokenCompleteTransactionAsync(string token, string confirmationCode, TokenType requiredType, bool invalidate, DefaultDbContext cx, CancellationToken cancellationToken = default)
        {
            // Both checks throw rather than return null, so callers must validate first or expect
            // the exception.
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new ArgumentNullException(nameof(token));
            }

            if (string.IsNullOrWhiteSpace(confirmationCode))
            {
                throw new ArgumentNullException(nameof(confirmationCode));
            }

            var tokenSet = cx.Tokens;

            // The enum types are compared as ints. SingleOrDefaultAsync returns null for no match
            // and throws if two tokens share value, code and type.
            var tokenId = await tokenSet.Where(e => e.Value == token && e.ConfirmationCode == confirmationCode && (int)e.Type == (int)requiredType).Select(e => (int?)e.Id).SingleOrDefaultAsync(cancellationToken);

            if (tokenId == null)
            {
                return null;
            }

            // The details are projected into a TokenInfo snapshot, so later staging does not
            // change the Status the caller sees.
            var tokenInfo = await tokenSet.Where(e => e.Id == tokenId).Select(e => new TokenInfo { Id = e.Id, Expires = e.Expires, Status = e.Status, UserId = e.UserId }).SingleOrDefaultAsync(cancellationToken);

            // Only an Active token is disabled; an Expired or already Disabled token is returned
            // unchanged, and the caller reports it by its original status.
            if (invalidate && tokenInfo != null && tokenInfo.Status == TokenStatus.Active)
            {
                Token p = new Token { Id = tokenInfo.Id, Status = TokenStatus.Disabled };
                tokenSet.Attach(p);
                cx.Entry(p).Property(e => e.Status).IsModified = true;
            }

            return tokenInfo;
        }
        #endregion
    }
}
