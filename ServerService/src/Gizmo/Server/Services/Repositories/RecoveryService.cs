/*
 * Starts and completes password recovery for a user account. Each start method finds the user
 * through UsersService and checks their mobile phone or email. It then saves a PasswordRecovery
 * token row holding a random value, a generated confirmation code and a 30-minute expiry, and
 * sends the code by SMS, flash call or HTML email. The caller gets back the token value and the
 * code length, but not the code. PasswordCompleteAsync receives the token value and code back,
 * checks the token inside a transaction, marks it Activated and writes a new salt and password
 * hash for the user. Each method opens its own non-proxy database context and turns failures into
 * result codes instead of throwing.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Web.View.Models;
using Gizmo.SmsProviders;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SharedLib;
using SharedLib.Configuration;
using System;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories;

/// <summary>
/// Сервис для восстановления пароля пользователя.
/// </summary>
[Register(RegisterScope.Request, typeof(IRecoveryService))]
public sealed class RecoveryService : IRecoveryService
{
    private readonly IGizmoDbContextProvider _dbContextProvider;
    /// <summary>
    /// SMS gateway settings are read through CurrentValue on every call, so configuration changes
    /// take effect on the next recovery request. IsEnabled and Current together decide whether
    /// mobile recovery can run.
    /// </summary>
    private readonly IOptionsMonitor<SMSGatewayConfig> _options;
    /// <summary>
    /// Supplies the confirmation code length and character set used by both start methods.
    /// </summary>
    private readonly IOptionsMonitor<ClientGeneralConfig> _clientOptions;
    private readonly SMSProviderService _sMSProviderRepository;
    private readonly ITemplatesService _templateService;
    private readonly Microsoft.Extensions.Logging.ILogger<RecoveryService> _logger;
    private readonly EmailDeliveryService _emailDeliveryService;
    private readonly UsersService _usersService;
    private readonly IDatabaseLogService _databaseLogService;

    /// <summary>
    /// Конструирует объект <see cref="RecoveryService" />.
    /// </summary>
    /// <param name="dbContextProvider">Контекст БД.</param>
    /// <param name="usersService">Сервис для управления пользователями.</param>
    /// <param name="sMSProviderRepositoryService">Сервис для управлениями СМС-шлюзом.</param>
    /// <param name="mailDeliveryService">Сервис для отправки сообщений по электронной почте.</param>
    /// <param name="options">Конфигурация СМС шлюза.</param>
    /// <param name="clientOptions">Конфигурация клиента.</param>
    /// <param name="logger">Логгер.</param>
    /// <param name="databaseLogService">Сервис системных логов.</param>
    /// <param name="templateService">Сервис для работы с шаблонами.</param>
    public RecoveryService(IGizmoDbContextProvider dbContextProvider,
        UsersService usersService,
        SMSProviderService sMSProviderRepositoryService,
        EmailDeliveryService mailDeliveryService,
        ITemplatesService templateService,
        IOptionsMonitor<SMSGatewayConfig> options,
        IOptionsMonitor<ClientGeneralConfig> clientOptions,
        IDatabaseLogService databaseLogService,
        Microsoft.Extensions.Logging.ILogger<RecoveryService> logger)
    {
        _dbContextProvider = dbContextProvider;
        _usersService = usersService;
        _options = options;
        _clientOptions = clientOptions;
        _sMSProviderRepository = sMSProviderRepositoryService;
        _emailDeliveryService = mailDeliveryService;
        _databaseLogService = databaseLogService;
        _logger = logger;
        _templateService = templateService;
    }

    /// <summary>
    /// Gives the catch blocks the typed logger under a non-generic name.
    /// </summary>
    private Microsoft.Extensions.Logging.ILogger Logger => _logger;

    /// <summary>
    /// Начинает процедуру восстановления пароля для мобильного телефона.
    /// </summary>
    /// <param name="userNameEmailOrMobile">Логин пользователя в формате строки.</param>
    /// <param name="confirmationCodeDeliveryMethod">Способ доставки кода подтверждения.</param>
    /// <param name="cancellationToken">Используется для остановки асинхронной операции.</param>
    /// <returns>Объект <see cref="PasswordRecoveryStartResultModelByMobile" />
    /// в случае успешного создания <see cref="Token" />, значение свойства <see cref="IPasswordRecoveryStartResultModel.Result" />
    /// будет равно <see cref="PasswordRecoveryStartResultCode.Success" />, в противном случае код результата операции
    /// будет содержаться в данном свойстве.</returns>
    public async Task<PasswordRecoveryStartResultModelByMobile> PasswordStartByMobileAsync(
        string userNameEmailOrMobile,
        ConfirmationCodeDeliveryMethod confirmationCodeDeliveryMethod = ConfirmationCodeDeliveryMethod.Auto,
        CancellationToken cancellationToken = default)
    {
        // Both checks are needed because Current.Value is passed to SMSProviderService.Get below,
        // and reading Value of an empty Current would throw.
        if (!_options.CurrentValue.IsEnabled || !_options.CurrentValue.Current.HasValue)
        {
            // Error when SMSProvider Value is empty
            return MobileResult(PasswordRecoveryStartResultCode.SMSProviderDisabled);
        }

        // The same lookup is used by the email path, so one input string can match a user by user
        // name, email or mobile.
        var matchResult = await _usersService.FindUserAsync(userNameEmailOrMobile, cancellationToken);

        // Returns before any token row is written, so unknown users leave nothing in the database.
        if (!matchResult.IsSuccess)
        {
            // User not found error - silent
            return MobileResult(PasswordRecoveryStartResultCode.UserNotFound);
        }

        // An invalid or missing number also stops the method before a token row is created.
        if (!Validaton.IsValidMobilePhoneWithParse(matchResult.MobilePhone, string.Empty, out string parsedNumber))
        {
            // Wrong phone number error - silent
            return MobileResult(PasswordRecoveryStartResultCode.MobilePhoneInvalid);
        }

        ISmsProvider smsProvider;

        try
        {
            // The provider is resolved inside the try block, so a failed lookup ends in one of the
            // catch blocks and returns the Exception code.
            smsProvider = _sMSProviderRepository.Get(_options.CurrentValue.Current.Value);

            // The using declaration disposes the context when the method returns; the braces that
            // follow only group statements.
            using var cx = (DefaultDbContext)_dbContextProvider.GetDbNonProxyContext();
            {
                int codeLength = _clientOptions.CurrentValue.ConfirmationCodeLength;
                KeyGenerationCharacters keyGenChar = _clientOptions.CurrentValue.ConfirmationCodeCharacters;

                // Create record in token database
                var tokenEntity = new Token()
                {
                    UserId = matchResult.UserId,
                    Type = TokenType.PasswordRecovery,
                    Value = Guid.NewGuid().ToString("N"),
                    ConfirmationCode = KeyGenerator.GetUniqueKey(codeLength, keyGenChar),
                    Expires = DateTime.Now.AddMinutes(30)
                };

                // The token is saved before delivery. If sending later fails, the row stays, but
                // the caller gets the Exception result and no token value.
                cx.Tokens.Add(tokenEntity);
                await cx.SaveChangesAsync(cancellationToken);

                string mobilePhoneNumber = matchResult.MobilePhone;
                ConfirmationCodeDeliveryMethod deliveryMethod = ConfirmationCodeDeliveryMethod.Auto;

                // Define delivery method if not defined
                if (confirmationCodeDeliveryMethod == ConfirmationCodeDeliveryMethod.Auto)
                {
                    // With Auto, only a provider whose delivery method is SMS gets SMS; every
                    // other provider method resolves to FlashCall.
                    deliveryMethod = smsProvider.DeliveryMethod switch
                    {
                        SMSProviderDeliveryMethod.SMS => ConfirmationCodeDeliveryMethod.SMS,
                        _ => ConfirmationCodeDeliveryMethod.FlashCall,
                    };
                }
                else
                {
                    // An explicit caller choice overrides the provider. FlashCall on a provider
                    // that does not implement IFlashCallProvider makes the cast below throw
                    // InvalidCastException, which the general catch turns into the Exception code.
                    deliveryMethod = confirmationCodeDeliveryMethod;
                }

                if (deliveryMethod == ConfirmationCodeDeliveryMethod.SMS)
                {
                    string template = await _templateService.GetTextTemplateAsync(TextTemplates.PasswordRecoveryByMobile, cancellationToken);
                    string message = _templateService.GetTitleTemplate(TitleTemplate.BusinessName);

                    // The text template takes the code as placeholder {0}. For example, a template
                    // "Code: {0}" with code 4821 becomes "Code: 4821".
                    template = string.Format(template, tokenEntity.ConfirmationCode);

                    // The business-name title is passed first, then the phone number and the
                    // formatted text.
                    await smsProvider.SendSmsAync(message, mobilePhoneNumber, template, cancellationToken);
                }
                else if (deliveryMethod == ConfirmationCodeDeliveryMethod.FlashCall)
                {
                    // Send call
                    var result = await ((IFlashCallProvider)smsProvider).FlashCallAsync(mobilePhoneNumber, cancellationToken);

                    // Re-save code as it is returned from the gateway
                    cx.Tokens.Attach(tokenEntity);

                    // The gateway supplies the code for a flash call, so the generated code is
                    // replaced. Flagging only ConfirmationCode as modified limits the update to
                    // that column.
                    tokenEntity.ConfirmationCode = result.Code;
                    cx.Entry(tokenEntity).Property(x => x.ConfirmationCode).IsModified = true;

                    await cx.SaveChangesAsync(cancellationToken);
                }

                // CodeLength is taken after any flash-call replacement, so it matches the code the
                // user actually receives.
                return MobileResult(PasswordRecoveryStartResultCode.Success, tokenEntity.Value, mobilePhoneNumber, tokenEntity.ConfirmationCode.Length, deliveryMethod);
            }
        }
        catch (ProviderException ex)
        {
            // Each catch writes to both the application logger and the database log under the User
            // category.
            Logger.LogError(ex, "Provider exception (Mobile password recovery). Error code: {errorCode}.", ex.ErrorCode);

            _databaseLogService.LogAddError("Provider error (Mobile password recovery).",
                _databaseLogService.WrapException(ex), LogCategories.User);
        }
        catch (SMSProviderException ex)
        {
            // ProvderErrorCode may be null and is logged as "None" in that case.
            Logger.LogError(ex, "SMS Provider exception (Mobile password recovery). Message: {providerMessage}. Provider error: {providerError}.", ex.Message, ex.ProvderErrorCode ?? "None");

            _databaseLogService.LogAddError("SMS Provider error (Mobile password recovery).",
                _databaseLogService.WrapException(ex), LogCategories.User);
        }
        catch (Exception ex)
        {
            // The catch blocks must stay in this order, specific exceptions before the general
            // one, or C# rejects the more specific clauses as unreachable.
            Logger.LogError(ex, "Mobile phone verification failed (Mobile verification).");

            _databaseLogService.LogAddError("Password recovery by mobile failed.",
                _databaseLogService.WrapException(ex), LogCategories.User);
        }

        // Every caught exception falls through to this Exception result with no token.
        return MobileResult(PasswordRecoveryStartResultCode.Exception);
    }

    /// <summary>
    /// Начинает процедуру восстановления пароля для электронной почты.
    /// </summary>
    /// <param name="userNameEmailOrMobile">Логин пользователя в формате строки.</param>
    /// <param name="cancellationToken">Используется для остановки асинхронной операции.</param>
    /// <returns>Объект <see cref="PasswordRecoveryStartResultModelByEmail" />
    /// в случае успешного создания <see cref="Token" />, значение свойства <see cref="IPasswordRecoveryStartResultModel.Result" />
    /// будет равно <see cref="PasswordRecoveryStartResultCode.Success" />, в противном случае код результата операции
    /// будет содержаться в данном свойстве.</returns>
    public async Task<PasswordRecoveryStartResultModelByEmail> PasswordStartByEmailAsync(
        string userNameEmailOrMobile,
        CancellationToken cancellationToken = default)
    {
        // When email cannot be dispatched, this path returns the SMSProviderDisabled code, the
        // same code the mobile path uses.
        if (!_emailDeliveryService.CanDispatch)
        {
            // Error when EmailProvider Value is empty
            return EmailResult(PasswordRecoveryStartResultCode.SMSProviderDisabled);
        }

        var matchResult = await _usersService.FindUserAsync(userNameEmailOrMobile, cancellationToken);

        if (!matchResult.IsSuccess)
        {
            // User not found error - silent
            return EmailResult(PasswordRecoveryStartResultCode.UserNotFound);
        }

        // An unusable address ends the method before a token row is created.
        if (!Validaton.IsValidEmailAddress(matchResult.Email))
        {
            // Wrong email address error - silent
            return EmailResult(PasswordRecoveryStartResultCode.MobilePhoneInvalid);
        }

        try
        {
            using var cx = (DefaultDbContext)_dbContextProvider.GetDbNonProxyContext();
            {
                int codeLength = _clientOptions.CurrentValue.ConfirmationCodeLength;
                KeyGenerationCharacters keyGenChar = _clientOptions.CurrentValue.ConfirmationCodeCharacters;

                // Create record in token database
                var tokenEntity = new Token()
                {
                    UserId = matchResult.UserId,
                    Type = TokenType.PasswordRecovery,
                    Value = Guid.NewGuid().ToString("N"),
                    ConfirmationCode = KeyGenerator.GetUniqueKey(codeLength, keyGenChar),
                    Expires = DateTime.Now.AddMinutes(30)
                };

                // As in the mobile path, the row is committed before the email is sent.
                cx.Tokens.Add(tokenEntity);
                await cx.SaveChangesAsync(cancellationToken);

                string emailAddress = matchResult.Email;

                string SENDER_NAME = _templateService.GetTitleTemplate(TitleTemplate.BusinessName);
                // The sender is ReplyToAddress, falling back to the mail account Username when
                // ReplyToAddress is null, empty or whitespace.
                string SENDER = _emailDeliveryService.Options.CurrentValue.ReplyToAddress;

                if (string.IsNullOrWhiteSpace(SENDER))
                {
                    SENDER = _emailDeliveryService.Options.CurrentValue.Username;
                }

                string SUBJECT = _templateService.GetTitleTemplate(TitleTemplate.PasswordRecovery);

                // Create model
                var confirmationCodeModel = new ConfirmationCodeMessageModel()
                {
                    ConfirmationCode = tokenEntity.ConfirmationCode
                };

                // The view template is rendered with a model that carries only the confirmation
                // code.
                string emailMessage = await _templateService
                    .GetRenderedViewTemplateAsync(ViewTemplates.PasswordRecoveryByEmail, confirmationCodeModel);

                // The user's address is passed in both recipient positions.
                await _emailDeliveryService
                    .SendAsHtmlAsync(emailMessage, SENDER, SENDER_NAME, emailAddress, emailAddress, SUBJECT, cancellationToken);

                // Email results carry no delivery method.
                return EmailResult(PasswordRecoveryStartResultCode.Success, tokenEntity.Value, emailAddress, tokenEntity.ConfirmationCode.Length);
            }
        }
        catch (Exception ex)
        {
            // A single catch covers database, template and email failures alike.
            Logger.LogError(ex, "Password recovery by email failed.");

            _databaseLogService.LogAddError("Password recovery by email failed.",
                _databaseLogService.WrapException(ex), LogCategories.User);
        }

        return EmailResult(PasswordRecoveryStartResultCode.Exception);
    }

    /// <inheritdoc cref="IRecoveryService.PasswordCompleteAsync(string, string, string, CancellationToken)" />
    public async Task<PasswordRecoveryCompleteResultCode> PasswordCompleteAsync(string token, string confirmationCode,
        string password, CancellationToken cancellationToken = default)
    {
        try
        {
            using (var cx = (DefaultDbContext)_dbContextProvider.GetDbNonProxyContext())
            {

                // The status update and the credential change are written by one SaveChanges
                // inside this transaction. Every early return below happens before anything has
                // changed.
                using (var transaction = cx.BeginTransaction())
                {
                    // Both sides are lowercased, so the token and the code match without regard to
                    // case; for example, "AB12" matches "ab12". The projection reads only the
                    // columns the checks need. If two rows match, SingleOrDefaultAsync throws, and
                    // the method returns Exception.
                    var tokenEntity = await cx.Tokens
                        .Where(t => t.Value.ToLower() == token.ToLower() && t.ConfirmationCode.ToLower() == confirmationCode.ToLower())
                        .Select(t => new { t.Expires, t.Id, t.Status, t.UserId, t.Type })
                        .SingleOrDefaultAsync(cancellationToken);

                    if (tokenEntity == null)
                    {
                        // Неверный токен и/или код подтверждения.
                        return PasswordRecoveryCompleteResultCode.TokenCodeNotFound;
                    }

                    // The order of the checks decides the result. For example, a token that was
                    // activated and has since expired reports TokenActivated, not TokenExpired.
                    if (tokenEntity.Status == TokenStatus.Activated)
                    {
                        // Уже был успешно использован.
                        return PasswordRecoveryCompleteResultCode.TokenActivated;
                    }

                    if (tokenEntity.Status == TokenStatus.Terminated)
                    {
                        // Был прерван.
                        return PasswordRecoveryCompleteResultCode.OperationTerminated;
                    }

                    // A null Expires never expires. Because the comparison is <=, a token whose
                    // expiry equals the current time already counts as expired.
                    if (tokenEntity.Expires.HasValue && tokenEntity.Expires <= DateTime.Now)
                    {
                        // Связка токен/код просрочена.
                        return PasswordRecoveryCompleteResultCode.TokenExpired;
                    }

                    // The type is checked last, so an expired token of another type reports
                    // TokenExpired.
                    if (tokenEntity.Type != TokenType.PasswordRecovery)
                    {
                        return PasswordRecoveryCompleteResultCode.OperationTypeMismatch;
                    }

                    // Обновляем статус токена до Activated.
                    var persistentToken = new Token() { Id = tokenEntity.Id, Status = TokenStatus.Activated };
                    // A stub entity with only Id set is attached, and just Status is flagged, so
                    // Activated is written without loading the whole token.
                    cx.Tokens.Attach(persistentToken);
                    cx.Entry(persistentToken).Property(t => t.Status).IsModified = true;

                    // The salt and the hash come from the context helpers and must be stored
                    // together; a hash is only valid with the salt it was made from.
                    var salt = cx.GetNewSalt();
                    var hashPassword = cx.GetHashedPassword(password, salt);

                    // The credential row is keyed by the token's UserId. A token with a null
                    // UserId throws on Value, which the catch turns into the Exception code.
                    var credential = new UserCredential { Id = tokenEntity.UserId.Value, Salt = salt, Password = hashPassword };
                    cx.Credentials.Attach(credential);
                    cx.Entry(credential).Property(x => x.Salt).IsModified = true;
                    // Only Salt and Password are flagged, so the update leaves every other column
                    // of the credential row untouched.
                    cx.Entry(credential).Property(x => x.Password).IsModified = true;

                    // One SaveChanges writes both the token status and the credential, then Commit
                    // makes them permanent together.
                    await cx.SaveChangesAsync(cancellationToken);

                    transaction.Commit();
                }
            }

            // Success is returned only after the commit completes.
            return PasswordRecoveryCompleteResultCode.Success;
        }
        catch (Exception ex)
        {
            // Completion errors go only to the application logger, not to the database log used by
            // the start methods.
            Logger.LogError(ex, "Password recovery completion error.");
        }

        return PasswordRecoveryCompleteResultCode.Exception;
    }

    /// <summary>
    /// The defaults describe a failure: no token, no phone, code length 0 and the Auto delivery
    /// method.
    /// </summary>
    private static PasswordRecoveryStartResultModelByMobile MobileResult(
        PasswordRecoveryStartResultCode resultCode, string token = null, string mobilePhone = null, int codeLength = 0, ConfirmationCodeDeliveryMethod deliveryMethod = ConfirmationCodeDeliveryMethod.Auto)
    {
        return new PasswordRecoveryStartResultModelByMobile()
        {
            Result = resultCode,
            Token = token,
            MobilePhone = mobilePhone,
            CodeLength = codeLength,
            DeliveryMethod = deliveryMethod
        };
    }

    /// <summary>
    /// Email counterpart of MobileResult; on failure the token and email stay null and the code
    /// length stays 0.
    /// </summary>
    private static PasswordRecoveryStartResultModelByEmail EmailResult(
        PasswordRecoveryStartResultCode resultCode, string token = null, string email = null, int codeLength = 0)
    {
        return new PasswordRecoveryStartResultModelByEmail()
        {
            Result = resultCode,
            Token = token,
            Email = email,
            CodeLength = codeLength
        };
    }
}
