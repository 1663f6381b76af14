/*
 * Runs user account registration in two phases. A start step validates a mobile phone number or an
 * email address, stores a short-lived token with a verification record, and sends a confirmation
 * code by SMS, flash call or rendered email. Complete steps check that token and its verification,
 * create the member in a transaction and mark both as used. Two further complete overloads create
 * a member directly without any token. All four complete methods pick the user group the same way,
 * hash a non-blank password with a new salt, and raise a profile-created event after the commit.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Gizmo;
using Gizmo.Web.Api.Models;
using Gizmo.DAL.Entities;
using Gizmo.DAL.Contexts;
using Gizmo.DAL;
using Gizmo.Server.Exceptions;
using Gizmo.Server;
using Gizmo.Server.Web.View.Models;
using Gizmo.Server.Web;
using Gizmo.SmsProviders;

using SharedLib;
using SharedLib.Configuration;

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Services.Repositories
{
	/// <summary>
	/// Registered for dependency injection under IRegistrationService. Its fields are all readonly,
	/// and anything read per request comes from the options monitors, the database or created
	/// scopes.
	/// </summary>
	[Register(new Type[] { typeof(IRegistrationService) })]
	public sealed class RegistrationService : IRegistrationService
	{
		#region STATIC FIELDS

		// Assembly holding the embedded email view that is copied out when the mount-based email
		// template file is missing.
		private static readonly Assembly EXECUTING_ASSEMBLY = Assembly.GetExecutingAssembly();

		#endregion STATIC FIELDS

		#region FIELDS

		// Source of fresh database contexts. Methods open short-lived contexts, so the queries,
		// inserts and later single-column updates do not share change tracking.
		private readonly IGizmoDbContextProviderConcrete _dbContextProvider;
		// Used to create a scope for the scoped SMS gateway options snapshot and to resolve the
		// SMS provider service.
		private readonly IServiceProvider _serviceProvider;
		// Its CanDispatch flag gates the email start step, and its view renderer turns the cshtml
		// template into the message body.
		private readonly EmailDeliveryService _mailService;
		// Read through CurrentValue at send time, so a changed business name is used on the next
		// message.
		private readonly IOptionsMonitor<BusinessOptions> _businessOptions;
		private readonly IOptionsMonitor<SMTPConfig> _smtpOptions;
		// Supplies the confirmation code length and character set for generated codes in both
		// start steps.
		private readonly IOptionsMonitor<ClientGeneralConfig> _clientOptions;
		private readonly IEventSource _eventSource;
		private readonly ILogger _logger;
		// Receives error entries alongside the regular logger; most failure paths write to both.
		private readonly IDatabaseLogService _databaseLog;

		// Optional SMS template under the mount location. When it is missing, or when its text is
		// longer than 132 characters, the embedded resource is used instead. The text is passed to
		// string.Format with the confirmation code as argument 0.
		private readonly string ACCOUNT_CREATE_BY_MOBILE_TEMPLATE_PATH = ServerService.Service.ProduceMountBasedPath(new string[] { "templates", "registerbycodewithmobile.txt" });
		// Optional email view under the mount location. When present it is rendered by the fixed
		// name RegisterByCodeWithEmail; otherwise the embedded view is copied to a temporary file
		// and rendered from there.
		private readonly string ACCOUNT_CREATE_BY_EMAIL_TEMPLATE_PATH = ServerService.Service.ProduceMountBasedPath(new string[] { "templates", "registerbycodewithemail.cshtml" });

		#endregion FIELDS

		#region CONSTRUCTOR

		// Dependencies are stored as given; apart from the template path initializers, nothing
		// runs at construction.
		public RegistrationService(IGizmoDbContextProviderConcrete dbContextProvider,
			IServiceProvider serviceProvider,
			EmailDeliveryService mailService,
			IOptionsMonitor<BusinessOptions> businessOptions,
			IOptionsMonitor<SMTPConfig> smtpOptions,
			IOptionsMonitor<ClientGeneralConfig> clientOptions,
			IEventSource eventSource,
			IDatabaseLogService databaseLogService,
			ILogger<RegistrationService> logger)
		{
			_dbContextProvider = dbContextProvider;
			_serviceProvider = serviceProvider;
			_mailService = mailService;
			_businessOptions = businessOptions;
			_smtpOptions = smtpOptions;
			_clientOptions = clientOptions;
			_eventSource = eventSource;
			_databaseLog = databaseLogService;
			_logger = logger;
		}

		#endregion CONSTRUCTOR

		#region PROPERTIES

		// Shorthand for the injected logger used by the catch blocks.
		private ILogger Logger
		{
			get { return _logger; }
		}

		#endregion PROPERTIES

		#region STATIC METHODS

		// Builds the mobile start result. The defaults describe an early rejection: no token, an
		// Undefined delivery method and a code length of 0.
		private static AccountCreationResultModelByMobilePhone AccountCreationByMobilePhoneResult(string mobilePhone, VerificationStartResultCode result, ConfirmationCodeDeliveryMethod deliveryMethod = ConfirmationCodeDeliveryMethod.Undefined,
			string token = null, int codeLength = 0)
		{
			return new AccountCreationResultModelByMobilePhone()
			{
				MobilePhone = mobilePhone,
				Result = result,
				Token = token,
				DeliveryMethod = deliveryMethod,
				CodeLength = codeLength
			};
		}

		// Builds the email start result. The defaults mean no token and a code length of 0, as in
		// early rejections.
		private static AccountCreationResultModelByEmail AccountCreationByEmailResult(string emailAddress, VerificationStartResultCode result,
			string token = null, int codeLength = 0)
		{
			return new AccountCreationResultModelByEmail()
			{
				Email = emailAddress,
				Result = result,
				Token = token,
				CodeLength = codeLength
			};
		}

		// Result for token-free creation. CreatedUserId stays null unless a member was saved.
		private static AccountCreationCompleteResultModel AccountCreationCompleteResult(AccountCreationCompleteResultCode result,
			int? userId = default)
		{
			return new AccountCreationCompleteResultModel()
			{
				Result = result,
				CreatedUserId = userId
			};
		}

		// Result for token-based completion. CreatedUserId is set only on Success.
		private static AccountCreationCompleteResultModelByToken AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode result,
			int? userId = default)
		{
			return new AccountCreationCompleteResultModelByToken()
			{
				CreatedUserId = userId,
				Result = result
			};
		}

		#endregion STATIC METHODS

		#region METHODS

		// Starts phone registration. It validates and parses the number, rejects numbers already
		// bound to a live member, saves a token valid for five minutes, then delivers the code. It
		// returns Success with the token value and code length, or Failed after any exception. A
		// Failed result still carries the token when one was created before the failure.
		public async Task<AccountCreationResultModelByMobilePhone> AccountCreationByMobilePhoneStartAsync(string mobilePhoneNumber,
			ConfirmationCodeDeliveryMethod confirmationCodeDeliveryMethod = ConfirmationCodeDeliveryMethod.Undefined,
			CancellationToken cancellationToken = default)
		{
			// Declared outside the try so the final Failed result can still report the chosen
			// delivery method and the token.
			ConfirmationCodeDeliveryMethod deliveryMethod = ConfirmationCodeDeliveryMethod.Undefined;
			Token tokenEntity = null;

			try
			{
				string parsedMobilePhone;
				{
					// There are two checks. The first rejects malformed input, and the second also
					// produces the parsed number used in the duplicate searches, with an empty
					// string as its second argument.
					if (!Validaton.IsValidMobilePhone(mobilePhoneNumber))
					{
						return AccountCreationByMobilePhoneResult(mobilePhoneNumber, VerificationStartResultCode.MobilePhoneValidationFailed);
					}

					if (!Validaton.IsValidMobilePhoneWithParse(mobilePhoneNumber, string.Empty, out parsedMobilePhone))
					{
						return AccountCreationByMobilePhoneResult(mobilePhoneNumber, VerificationStartResultCode.MobilePhoneValidationFailed);
					}
				}

				using (DefaultDbContext db = _dbContextProvider.GetDbNonProxyContext())
				{
					// Suffix comparison with EndsWith: any stored number ending in the parsed
					// value counts as taken. Only confirmed verifications whose user is not
					// deleted are considered.
					if (db.MobilePhoneVerifications.Where(vr => vr.User.IsDeleted == false).Where(vr => vr.Status == VerificationStatus.Confirmed && vr.PhoneNumber.EndsWith(parsedMobilePhone)).Any())
					{
						return AccountCreationByMobilePhoneResult(mobilePhoneNumber, VerificationStartResultCode.NotAllowed);
					}

					// Same suffix rule applied to the mobile phone of non-deleted members.
					if (db.UsersMember.Where(user => user.IsDeleted == false).Where(userMember => userMember.MobilePhone.EndsWith(parsedMobilePhone)).Any())
					{
						return AccountCreationByMobilePhoneResult(mobilePhoneNumber, VerificationStartResultCode.NotAllowed);
					}
				}

				SMSGatewayConfig providerConfig;

				// IOptionsSnapshot is a scoped service, so a scope is created to resolve it. Value
				// is read before the scope is disposed.
				using (IServiceScope scope = _serviceProvider.CreateScope())
				{
					providerConfig = scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<SMSGatewayConfig>>().Value;
				}

				// Without an enabled gateway and a selected provider, the call returns NoProvider
				// before any token is created.
				if (!providerConfig.IsEnabled || !providerConfig.Current.HasValue)
				{
					return AccountCreationByMobilePhoneResult(mobilePhoneNumber, VerificationStartResultCode.NoProvider);
				}

				int confirmationCodeLength = _clientOptions.CurrentValue.ConfirmationCodeLength;
				KeyGenerationCharacters confirmationKeyGenerationCharacters = _clientOptions.CurrentValue.ConfirmationCodeCharacters;

				// The token value is a 32-character hex GUID. The code uses the configured length
				// and characters and is replaced later if a flash call is made. Expires is five
				// minutes after InternalDate.Now, and the complete step compares against that
				// time.
				tokenEntity = new Token()
				{
					Type = TokenType.AccountCreation,
					Value = Guid.NewGuid().ToString("N"),
					ConfirmationCode = KeyGenerator.GetUniqueKey(confirmationCodeLength, confirmationKeyGenerationCharacters),
					Expires = InternalDate.Now.AddMinutes(5)
				};

				// Stores the number as entered, not the parsed form used for the duplicate checks.
				VerificationMobilePhone verification = new VerificationMobilePhone()
				{
					PhoneNumber = mobilePhoneNumber,
					Token = tokenEntity
				};

				// Token and verification are saved before delivery, so a delivery failure leaves a
				// stored but undelivered token.
				using (DefaultDbContext db = _dbContextProvider.GetDbNonProxyContext())
				{
					db.Tokens.Add(tokenEntity);
					db.MobilePhoneVerifications.Add(verification);
					await db.SaveChangesAsync(cancellationToken);
				}

				// Resolved from the root provider, unlike the scoped options above. The provider
				// instance is chosen by the configured current value.
				var smsProviderService = _serviceProvider.GetRequiredService<SMSProviderService>();
				ISmsProvider smsProvider = smsProviderService.Get(providerConfig.Current.Value);

				// Undefined lets the provider decide: an SMS provider gives Sms, and any other
				// provider delivery method gives FlashCall. An explicit caller choice is used as
				// given, whatever the provider supports.
				if (confirmationCodeDeliveryMethod == ConfirmationCodeDeliveryMethod.Undefined)
				{
					deliveryMethod = smsProvider.DeliveryMethod switch
					{
						SMSProviderDeliveryMethod.SMS => ConfirmationCodeDeliveryMethod.Sms,
						_ => ConfirmationCodeDeliveryMethod.FlashCall,
					};
				}
				else
				{
					deliveryMethod = confirmationCodeDeliveryMethod;
				}

				if (deliveryMethod == ConfirmationCodeDeliveryMethod.Sms)
				{
					string messageBody = null;
					// The sender name falls back to a fixed literal when no business name is
					// configured.
					string SENDER = _businessOptions.CurrentValue.BusinessName;

					if (string.IsNullOrWhiteSpace(SENDER))
					{
						SENDER = "E-Sport center";
					}

					try
					{
						if (File.Exists(ACCOUNT_CREATE_BY_MOBILE_TEMPLATE_PATH))
						{
							string template = await File.ReadAllTextAsync(ACCOUNT_CREATE_BY_MOBILE_TEMPLATE_PATH, cancellationToken);
							messageBody = template;
						}

						// A mount template over 132 characters is treated as too long for one SMS
						// and replaced by the embedded resource. The resource text itself is not
						// length-checked.
						if (messageBody == null || messageBody.Length > 132 /* SMS LENGTH LIMIT FOR ONE TELECOMMUNICATION */)
						{
							Assembly asm = Assembly.GetExecutingAssembly();

							using (Stream stream = asm.GetManifestResourceStream("ServerService.Templates.Registration.RegisterByCodeWithMobile.txt"))
							{
								if (stream != null)
								{
									using (StreamReader reader = new StreamReader(stream))
									{
										messageBody = reader.ReadToEnd();
									}
								}
							}
						}

						// With no mount file and no resource, the body stays null and the method
						// stops here.
						if (String.IsNullOrWhiteSpace(messageBody))
						{
							throw new Exception("Template message is empty or null.");
						}
					}
					catch (Exception ex)
					{
						// Any template problem, including a cancelled file read, is rethrown
						// wrapped. It lands in the general catch below and returns Failed.
						throw new Exception("Could not create account creation SMS template message.", ex);
					}

					// The code is substituted at {0}. A template without that placeholder sends no
					// code, and unmatched braces make string.Format throw into the general catch.
					messageBody = string.Format(messageBody, tokenEntity.ConfirmationCode);

					await smsProvider.SendSmsAync(SENDER,
						mobilePhoneNumber,
						messageBody,
						cancellationToken);
				}
				else
				{
					// A provider that does not implement IFlashCallProvider throws
					// InvalidCastException into the general catch. The code the provider returns
					// replaces the generated one.
					FlashCallResult result = await ((IFlashCallProvider)smsProvider).FlashCallAsync(mobilePhoneNumber, cancellationToken);

					using (DefaultDbContext db = _dbContextProvider.GetDbNonProxyContext())
					{
						// The token was saved through an already disposed context, so it is
						// attached to a new one. Only ConfirmationCode is marked modified, which
						// updates that single column.
						db.Tokens.Attach(tokenEntity);
						tokenEntity.ConfirmationCode = result.Code;
						db.Entry(tokenEntity).Property(x => x.ConfirmationCode).IsModified = true;
						await db.SaveChangesAsync(cancellationToken);
					}
				}

				// The reported length is that of the stored code; for flash calls this is the
				// provider's code, not the configured length.
				return AccountCreationByMobilePhoneResult(mobilePhoneNumber, VerificationStartResultCode.Success, deliveryMethod, tokenEntity.Value, tokenEntity.ConfirmationCode.Length);
			}
			catch (ProviderException ex)
			{
				// Provider failures are logged with their error codes. All three catches fall
				// through to the Failed result below rather than rethrowing.
				Logger.LogError(ex, "Provider exception. Error code: {errorCode}.", ex.ErrorCode);
				_databaseLog.LogAddError("Provider error (Account creation).", _databaseLog.WrapException(ex));
			}
			catch (SMSProviderException ex)
			{
				Logger.LogError(ex, "SMS Provider exception. Message: {ProviderMessage}. Provider error: {providerError}.", ex.Message, ex.ProvderErrorCode ?? "None");
				_databaseLog.LogAddError("SMS Provider error (Account creation).", _databaseLog.WrapException(ex));
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "Account creation by mobile phone failed.");
				_databaseLog.LogAddError("Account creation by mobile phone failed.", _databaseLog.WrapException(ex));
			}

			// Reached only after an exception. The token and code length are filled when the token
			// had been created, otherwise null and 0.
			return AccountCreationByMobilePhoneResult(mobilePhoneNumber, VerificationStartResultCode.Failed, deliveryMethod, token: tokenEntity?.Value, codeLength: tokenEntity?.ConfirmationCode?.Length ?? 0);
		}

		// Starts email registration. It validates the address, requires a dispatchable mail
		// service and an unused address, and saves a five-minute token with its verification. It
		// then renders the confirmation email and sends it.
		public async Task<AccountCreationResultModelByEmail> AccountCreationByEmailStartAsync(string emailAddress,
			CancellationToken cancellationToken = default)
		{
			if (!Validaton.IsValidEmailAddress(emailAddress))
			{
				return AccountCreationByEmailResult(emailAddress, VerificationStartResultCode.EmailValidationFailed);
			}

			if (!_mailService.CanDispatch)
			{
				return AccountCreationByEmailResult(emailAddress, VerificationStartResultCode.MailServiceUnavailable);
			}

			try
			{
				using (DefaultDbContext db = _dbContextProvider.GetDbNonProxyContext())
				{
					// Exact address comparison over all members, deleted ones included, whereas
					// the phone path skips deleted users.
					if (db.UsersMember.Where(user => user.Email == emailAddress).Any())
					{
						return AccountCreationByEmailResult(emailAddress, VerificationStartResultCode.NotAllowed);
					}
				}

				int confirmationCodeLength = _clientOptions.CurrentValue.ConfirmationCodeLength;
				KeyGenerationCharacters confirmationKeyGenerationCharacters = _clientOptions.CurrentValue.ConfirmationCodeCharacters;

				#region CREATE NEW VERIFICATION TOKEN

				Token tokenEntity = new Token()
				{
					Type = TokenType.AccountCreation,
					Value = Guid.NewGuid().ToString("N"),
					ConfirmationCode = KeyGenerator.GetUniqueKey(confirmationCodeLength, confirmationKeyGenerationCharacters),
					Expires = InternalDate.Now.AddMinutes(5)
				};

				VerificationEmail verification = new VerificationEmail()
				{
					Email = emailAddress,
					Token = tokenEntity
				};

				#endregion CREATE NEW VERIFICATION TOKEN

				#region SAVE CHANGES

				// Saved before the email is built, so a rendering or send failure still leaves the
				// token stored.
				using (DefaultDbContext db = _dbContextProvider.GetDbNonProxyContext())
				{
					db.Tokens.Add(tokenEntity);
					db.EmailVerifications.Add(verification);
					await db.SaveChangesAsync(cancellationToken);
				}

				#endregion SAVE CHANGES

				// This inner try separates delivery failures, which return Failed with the token
				// value and code length, from earlier failures, which return Failed without them.
				try
				{
					#region SEND EMAIL

					#region PREPARE MODEL

					ConfirmationCodeMessageModel model = new ConfirmationCodeMessageModel()
					{
						ConfirmationCode = tokenEntity.ConfirmationCode
					};

					#endregion PREPARE MODEL

					#region PREPARE SENDERS INFORMATION
					string SENDER_NAME = _businessOptions.CurrentValue.BusinessName;

					if (string.IsNullOrWhiteSpace(SENDER_NAME))
					{
						SENDER_NAME = "E-Sport center";
					}

					// The reply-to address is preferred as the sender address, falling back to the
					// SMTP username.
					string SENDER = _smtpOptions.CurrentValue.ReplyToAddress;
					if (string.IsNullOrWhiteSpace(SENDER))
					{
						SENDER = _smtpOptions.CurrentValue.Username;
					}
					#endregion PREPARE SENDERS INFORMATION

					#region PREPARE MESSAGE

					string TEMPLATE_NAME = null;
					string TEMP_TEMPLATE_FILE_PATH = null;

					// The renderer takes only a view name; with the mount file present, the fixed
					// name is used.
					if (File.Exists(ACCOUNT_CREATE_BY_EMAIL_TEMPLATE_PATH))
					{
						TEMPLATE_NAME = "RegisterByCodeWithEmail";
					}
					else
					{
						// Otherwise the embedded view is written under a random name into the web
						// templates folder, created if missing, and rendered by that name.
						if (!Directory.Exists(WebStartup.WEB_TEMPLATES_PATH))
						{
							Directory.CreateDirectory(WebStartup.WEB_TEMPLATES_PATH);
						}

						string tempFileName = Path.ChangeExtension(Path.GetRandomFileName(), "cshtml");
						TEMP_TEMPLATE_FILE_PATH = Path.Combine(WebStartup.WEB_TEMPLATES_PATH, tempFileName);
						TEMPLATE_NAME = Path.GetFileNameWithoutExtension(tempFileName);

						using (Stream manifestResourceStream = EXECUTING_ASSEMBLY.GetManifestResourceStream("ServerService.Templates.Registration.RegisterByCodeWithEmail.cshtml"))
						{
							// If the resource is missing, no file is written but the random name
							// is still passed to the renderer.
							if (manifestResourceStream != null)
							{
								// OpenOrCreate does not truncate an existing file, which is why
								// the length is reset before copying.
								using (FileStream fs = new FileStream(TEMP_TEMPLATE_FILE_PATH, FileMode.OpenOrCreate))
								{
									fs.SetLength(0); // Delete old content.

									manifestResourceStream.CopyTo(fs);
								}
							}
						}
					}

					const string SUBJECT = ("Account creation");
					string message = null;

					try
					{
						message = await _mailService.ViewRenderer.RenderToStringAsync(TEMPLATE_NAME, model);
					}
					catch
					{
						throw;
					}
					finally
					{
						// The temporary view is removed whether rendering succeeded or threw. A
						// failed delete is only logged, so it does not change the result.
						if (!String.IsNullOrWhiteSpace(TEMP_TEMPLATE_FILE_PATH))
						{
							try
							{
								File.Delete(TEMP_TEMPLATE_FILE_PATH);
							}
							catch (Exception ex)
							{
								Logger.LogError(ex, "Exception occured.");
							}
						}
					}

					#endregion PREPARE MESSAGE

					// The recipient address also serves as the recipient display name.
					await _mailService.SendAsHtmlAsync(
						message,
						SENDER,
						SENDER_NAME,
						emailAddress,
						emailAddress,
						SUBJECT,
						cancellationToken);

					#endregion SEND EMAIL
				}
				catch (Exception ex)
				{
					// Delivery failures go only to the database log, not to the regular logger.
					_databaseLog.LogAddError($"Failed sending account creation email verification to {emailAddress}.", _databaseLog.WrapException(ex));

					return AccountCreationByEmailResult(emailAddress, VerificationStartResultCode.Failed, tokenEntity.Value, tokenEntity.ConfirmationCode.Length);
				}

				return AccountCreationByEmailResult(emailAddress, VerificationStartResultCode.Success, tokenEntity.Value, tokenEntity.ConfirmationCode.Length);
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "Account create by email error.");
				_databaseLog.LogAddError("AccountCreationByEmailStartAsync failed, email address : " + emailAddress + ".", _databaseLog.WrapException(ex));
			}

			return AccountCreationByEmailResult(emailAddress, VerificationStartResultCode.Failed);
		}

		// Completes registration for a caller-built member. It checks the token and its
		// verification, assigns a group and copies the verified email or phone onto the profile.
		// In one transaction it then inserts the member with its agreement states and marks the
		// token and verification as used.
		public async Task<AccountCreationCompleteResultModelByToken> AccountCreationCompleteByTokenAsync(string token, UserMember profile, string password = null, List<UserAgreementModelState> agreementStates = null)
		{
			if (!Validaton.IsTokenLengthValid(token))
			{
				return AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode.TokenValidationFailed);
			}

			if (profile == null)
			{
				return AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode.InvalidProfile);
			}

			try
			{
				#region PASSWORD HASH

				// A blank or null password leaves UserCredential as the caller supplied it.
				if (!string.IsNullOrWhiteSpace(password))
				{
					byte[] salt = PasswordHasher.GetNewSalt();
					byte[] hash = PasswordHasher.GetHashedPassword(password, salt);

					profile.UserCredential = new UserCredential()
					{
						Salt = salt,
						Password = hash
					};
				}

				#endregion PASSWORD HASH

				using (var db = _dbContextProvider.GetDbNonProxyContext())
				{
					#region VERIFY TOKEN

					// Read untracked and attached later, so that only the changed columns are
					// written.
					var tokenEntity = await db.Tokens.AsNoTracking()
						.Where(t => t.Value == token)
						.FirstOrDefaultAsync();

					if (tokenEntity == null)
					{
						return AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode.TokenNotFound);
					}

					// The checks run in a fixed order that decides the reported code: already
					// activated, then expired status, then expiry time passed. A null Expires
					// never expires.
					if (tokenEntity.Status == TokenStatus.Activated)
					{
						return AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode.TokenUsed);
					}

					if (tokenEntity.Status == TokenStatus.Expired)
					{
						return AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode.TokenInvalid);
					}

					if (tokenEntity.Expires.HasValue)
					{
						// The boundary counts as expired: a token whose Expires equals now is
						// rejected.
						if (tokenEntity.Expires <= InternalDate.Now)
						{
							return AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode.TokenExpired);
						}
					}

					// The verification is found through the token id, and its concrete type
					// decides which contact field is set.
					var verification = await db.Verifications.AsNoTracking()
						.Where(v => v.TokenId == tokenEntity.Id).FirstOrDefaultAsync();

					if (verification == null)
					{
						return AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode.InvalidVerification);
					}

					if (verification.Status == VerificationStatus.Confirmed)
					{
						return AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode.VerificationCompleted);
					}

					// First choice is a default group without the CannotChangeSelf flag; if none
					// exists, any group without that flag is used. If there is still none, the
					// call ends before anything is saved. Comparing an int? with default tests for
					// null.
					int? maxPriorityGroup = await db.UserGroups
						.Where(ug => ug.Options.HasFlag(UserGroupOptionType.CannotChangeSelf) == false)
						.Where(ug => ug.IsDefault).Select(ug => (int?)ug.Id).FirstOrDefaultAsync();

					if (maxPriorityGroup == default)
					{
						maxPriorityGroup = await db.UserGroups
							.Where(ug => ug.Options.HasFlag(UserGroupOptionType.CannotChangeSelf) == false)
							.Select(ug => (int?)ug.Id).FirstOrDefaultAsync();
					}

					if (maxPriorityGroup == default)
					{
						return AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode.DefaultMaxPriorityGroupNotFound);
					}

					// The verified contact overwrites whatever the caller put into the same field.
					if (verification is VerificationEmail verificationEmail)
					{
						profile.Email = verificationEmail.Email;
					}
					else if (verification is VerificationMobilePhone verificationPhone)
					{
						profile.MobilePhone = verificationPhone.PhoneNumber;
					}
					else
					{
						return AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode.InvalidVerification);
					}

					profile.UserGroupId = maxPriorityGroup.Value;

					#endregion VERIFY TOKEN

					// The first save inserts the member and yields profile.Id, which the token and
					// verification updates need. If either save throws, the transaction is
					// disposed uncommitted and both saves are rolled back.
					using (var transaction = db.Database.BeginTransaction())
					{
						#region ADD PROFILE ENTITY

						db.Users.Add(profile);

						if (agreementStates != null)
						{
							foreach (var item in agreementStates)
							{
								profile.UserAgreementStates.Add(new UserAgreementState()
								{
									UserAgreementId = item.UserAgreementId,
									AcceptState = item.AcceptState
								});
							}
						}

						await db.SaveChangesAsync();

						#endregion ADD PROFILE ENTITY

						#region UPDATE TOKEN

						// Both entities were read untracked, so they are attached and only Status
						// and UserId are marked modified.
						tokenEntity.Status = TokenStatus.Activated;
						verification.Status = VerificationStatus.Confirmed;
						tokenEntity.UserId = profile.Id;
						verification.UserId = profile.Id;

						db.Tokens.Attach(tokenEntity);
						db.Entry(tokenEntity).Property(e => e.Status).IsModified = true;
						db.Entry(tokenEntity).Property(e => e.UserId).IsModified = true;
						db.Verifications.Attach(verification);
						db.Entry(verification).Property(e => e.Status).IsModified = true;
						db.Entry(verification).Property(e => e.UserId).IsModified = true;

						await db.SaveChangesAsync();

						#endregion UPDATE TOKEN

						transaction.Commit();
					}

					#region EVENT

					// Raised after the commit; the profile passed with it still holds the
					// agreement states just added.
					_eventSource.RaiseUserProfileChangeEvent(new ServerService.UserProfileEventArgs(profile.Id, profile, UserChangeType.Created));

					#endregion EVENT

					return AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode.Success, profile.Id);
				}
			}
			catch (OperationCanceledException)
			{
				// Cancellation propagates to the caller. Any other exception is written to the
				// database log and reported as Failed.
				throw;
			}
			catch (Exception ex)
			{
				_databaseLog.LogAddError("Registration procedure failed.", ex);
			}

			return AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode.Failed);
		}

		// Same flow as the member overload, but the member is built from the create model. Empty
		// strings become null for every text field except Username.
		public async Task<AccountCreationCompleteResultModelByToken> AccountCreationCompleteByTokenAsync(string token, UserProfileModelCreate userProfile, string password = null, List<UserAgreementModelState> agreementStates = null)
		{
			if (!Validaton.IsTokenLengthValid(token))
			{
				return AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode.TokenValidationFailed);
			}

			if (userProfile == null)
			{
				return AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode.InvalidProfile);
			}

			var profile = new UserMember()
			{
				FirstName = string.IsNullOrEmpty(userProfile.FirstName) ? null : userProfile.FirstName,
				LastName = string.IsNullOrEmpty(userProfile.LastName) ? null : userProfile.LastName,
				BirthDate = userProfile.BirthDate,
				Address = string.IsNullOrEmpty(userProfile.Address) ? null : userProfile.Address,
				City = string.IsNullOrEmpty(userProfile.City) ? null : userProfile.City,
				Country = string.IsNullOrEmpty(userProfile.Country) ? null : userProfile.Country,
				PostCode = string.IsNullOrEmpty(userProfile.PostCode) ? null : userProfile.PostCode,
				Phone = string.IsNullOrEmpty(userProfile.Phone) ? null : userProfile.Phone,
				MobilePhone = string.IsNullOrEmpty(userProfile.MobilePhone) ? null : userProfile.MobilePhone,
				Sex = userProfile.Sex,
				Username = userProfile.Username,
				Email = string.IsNullOrEmpty(userProfile.Email) ? null : userProfile.Email,
			};

			try
			{
				#region PASSWORD HASH

				if (!string.IsNullOrWhiteSpace(password))
				{
					byte[] salt = PasswordHasher.GetNewSalt();
					byte[] hash = PasswordHasher.GetHashedPassword(password, salt);

					profile.UserCredential = new UserCredential()
					{
						Salt = salt,
						Password = hash
					};
				}

				#endregion PASSWORD HASH

				using (var db = _dbContextProvider.GetDbNonProxyContext())
				{
					#region VERIFY TOKEN

					var tokenEntity = await db.Tokens.AsNoTracking()
						.Where(t => t.Value == token)
						.FirstOrDefaultAsync();

					if (tokenEntity == null)
					{
						return AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode.TokenNotFound);
					}

					if (tokenEntity.Status == TokenStatus.Activated)
					{
						return AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode.TokenUsed);
					}

					if (tokenEntity.Status == TokenStatus.Expired)
					{
						return AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode.TokenInvalid);
					}

					if (tokenEntity.Expires.HasValue)
					{
						if (tokenEntity.Expires <= InternalDate.Now)
						{
							return AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode.TokenExpired);
						}
					}

					var verification = await db.Verifications.AsNoTracking()
						.Where(v => v.TokenId == tokenEntity.Id).FirstOrDefaultAsync();

					if (verification == null)
					{
						return AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode.InvalidVerification);
					}

					if (verification.Status == VerificationStatus.Confirmed)
					{
						return AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode.VerificationCompleted);
					}

					int? maxPriorityGroup = await db.UserGroups
						.Where(ug => ug.Options.HasFlag(UserGroupOptionType.CannotChangeSelf) == false)
						.Where(ug => ug.IsDefault).Select(ug => (int?)ug.Id).FirstOrDefaultAsync();

					if (maxPriorityGroup == default)
					{
						maxPriorityGroup = await db.UserGroups
							.Where(ug => ug.Options.HasFlag(UserGroupOptionType.CannotChangeSelf) == false)
							.Select(ug => (int?)ug.Id).FirstOrDefaultAsync();
					}

					if (maxPriorityGroup == default)
					{
						return AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode.DefaultMaxPriorityGroupNotFound);
					}

					if (verification is VerificationEmail verificationEmail)
					{
						profile.Email = verificationEmail.Email;
					}
					else if (verification is VerificationMobilePhone verificationPhone)
					{
						profile.MobilePhone = verificationPhone.PhoneNumber;
					}
					else
					{
						return AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode.InvalidVerification);
					}

					profile.UserGroupId = maxPriorityGroup.Value;

					#endregion VERIFY TOKEN

					using (var transaction = db.Database.BeginTransaction())
					{
						#region ADD PROFILE ENTITY

						db.Users.Add(profile);

						if (agreementStates != null)
						{
							foreach (var item in agreementStates)
							{
								profile.UserAgreementStates.Add(new UserAgreementState()
								{
									UserAgreementId = item.UserAgreementId,
									AcceptState = item.AcceptState
								});
							}
						}

						await db.SaveChangesAsync();

						#endregion ADD PROFILE ENTITY

						#region UPDATE TOKEN

						tokenEntity.Status = TokenStatus.Activated;
						verification.Status = VerificationStatus.Confirmed;
						tokenEntity.UserId = profile.Id;
						verification.UserId = profile.Id;

						db.Tokens.Attach(tokenEntity);
						db.Entry(tokenEntity).Property(e => e.Status).IsModified = true;
						db.Entry(tokenEntity).Property(e => e.UserId).IsModified = true;
						db.Verifications.Attach(verification);
						db.Entry(verification).Property(e => e.Status).IsModified = true;
						db.Entry(verification).Property(e => e.UserId).IsModified = true;

						await db.SaveChangesAsync();

						#endregion UPDATE TOKEN

						transaction.Commit();
					}

					// Clears the agreement states from the in-memory profile after the commit, so
					// the event below carries none. No later save runs, so the stored rows stay.
					profile.UserAgreementStates.Clear();

					#region EVENT

					_eventSource.RaiseUserProfileChangeEvent(new ServerService.UserProfileEventArgs(profile.Id, profile, UserChangeType.Created));

					#endregion EVENT

					return AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode.Success, profile.Id);
				}
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				_databaseLog.LogAddError("Registration procedure failed.", ex);
			}

			return AccountCreationByTokenCompleteResult(AccountCreationByTokenCompleteResultCode.Failed);
		}

		// Creates a member directly without any token. Only a non-blank email is checked, by exact
		// match; no phone check is made. Exceptions are not caught here and reach the caller.
		public async Task<AccountCreationCompleteResultModel> AccountCreationCompleteAsync(UserMember profile, string password, List<UserAgreementModelState> agreementStates = null)
		{
			if (profile == null)
			{
				return AccountCreationCompleteResult(AccountCreationCompleteResultCode.UserProfileNull);
			}

			string emailAddress = profile.Email;

			if (!string.IsNullOrWhiteSpace(emailAddress))
			{
				using (DefaultDbContext db = _dbContextProvider.GetDbNonProxyContext())
				{
					if (db.UsersMember.Where(user => user.Email == emailAddress).Any())
					{
						return AccountCreationCompleteResult(AccountCreationCompleteResultCode.NotAllowedForEmail);
					}
				}
			}

			#region PASSWORD HASH

			if (!string.IsNullOrWhiteSpace(password))
			{
				byte[] salt = PasswordHasher.GetNewSalt();
				byte[] hash = PasswordHasher.GetHashedPassword(password, salt);

				profile.UserCredential = new UserCredential()
				{
					Salt = salt,
					Password = hash
				};
			}

			#endregion PASSWORD HASH

			using (DefaultDbContext db = _dbContextProvider.GetDbNonProxyContext())
			{
				#region SET PROFILE USER GROUP
				// Same group rule as the token paths; a missing group returns
				// CouldNotFoundNormalUserGroup before anything is saved.
				int? maxPriorityGroup = await db.UserGroups
					.Where(ug => ug.Options.HasFlag(UserGroupOptionType.CannotChangeSelf) == false)
					.Where(ug => ug.IsDefault).Select(ug => (int?)ug.Id).FirstOrDefaultAsync();

				if (maxPriorityGroup == default)
				{
					maxPriorityGroup = await db.UserGroups
						.Where(ug => ug.Options.HasFlag(UserGroupOptionType.CannotChangeSelf) == false)
						.Select(ug => (int?)ug.Id).FirstOrDefaultAsync();
				}

				if (maxPriorityGroup == default)
				{
					return AccountCreationCompleteResult(AccountCreationCompleteResultCode.CouldNotFoundNormalUserGroup);
				}

				profile.UserGroupId = maxPriorityGroup.Value;
				#endregion SET PROFILE USER GROUP

				#region SET PROFILE

				// A single save inside the transaction inserts the member and its agreement states
				// together.
				using (var transaction = db.Database.BeginTransaction())
				{
					db.Users.Add(profile);

					if (agreementStates != null)
					{
						foreach (var item in agreementStates)
						{
							profile.UserAgreementStates.Add(new UserAgreementState()
							{
								UserAgreementId = item.UserAgreementId,
								AcceptState = item.AcceptState
							});
						}
					}

					await db.SaveChangesAsync();

					transaction.Commit();
				}

				#region EVENT

				_eventSource.RaiseUserProfileChangeEvent(new ServerService.UserProfileEventArgs(profile.Id, profile, UserChangeType.Created));

				#endregion EVENT

				#endregion SET PROFILE
			}

			// profile.Id holds the key generated by the save above.
			return AccountCreationCompleteResult(AccountCreationCompleteResultCode.Success, profile.Id);
		}

		/// <summary>
		/// User can create account.
		/// </summary>
		public async Task<AccountCreationCompleteResultModel> AccountCreationCompleteAsync(UserProfileModelCreate userProfile, string password, List<UserAgreementModelState> agreementStates = null)
		{
			// Token-free creation from the create model. Unlike the token overload, fields are
			// copied as given, empty strings included.
			if (userProfile == null)
			{
				return AccountCreationCompleteResult(AccountCreationCompleteResultCode.UserProfileNull);
			}

			string emailAddress = userProfile.Email;

			if (!string.IsNullOrWhiteSpace(emailAddress))
			{
				using (DefaultDbContext db = _dbContextProvider.GetDbNonProxyContext())
				{
					if (db.UsersMember.Where(user => user.Email == emailAddress).Any())
					{
						return AccountCreationCompleteResult(AccountCreationCompleteResultCode.NotAllowedForEmail);
					}
				}
			}

			UserMember profile = new UserMember()
			{
				FirstName = userProfile.FirstName,
				LastName = userProfile.LastName,
				BirthDate = userProfile.BirthDate,
				Address = userProfile.Address,
				City = userProfile.City,
				Country = userProfile.Country,
				PostCode = userProfile.PostCode,
				Phone = userProfile.Phone,
				MobilePhone = userProfile.MobilePhone,
				Sex = userProfile.Sex,
				Username = userProfile.Username,
				Email = userProfile.Email,
			};

			#region PASSWORD HASH

			if (!string.IsNullOrWhiteSpace(password))
			{
				byte[] salt = PasswordHasher.GetNewSalt();
				byte[] hash = PasswordHasher.GetHashedPassword(password, salt);

				profile.UserCredential = new UserCredential()
				{
					Salt = salt,
					Password = hash
				};
			}

			#endregion PASSWORD HASH

			using (DefaultDbContext db = _dbContextProvider.GetDbNonProxyContext())
			{
				#region SET PROFILE USER GROUP
				int? maxPriorityGroup = await db.UserGroups
					.Where(ug => ug.Options.HasFlag(UserGroupOptionType.CannotChangeSelf) == false)
					.Where(ug => ug.IsDefault).Select(ug => (int?)ug.Id).FirstOrDefaultAsync();

				if (maxPriorityGroup == default)
				{
					maxPriorityGroup = await db.UserGroups
						.Where(ug => ug.Options.HasFlag(UserGroupOptionType.CannotChangeSelf) == false)
						.Select(ug => (int?)ug.Id).FirstOrDefaultAsync();
				}

				if (maxPriorityGroup == default)
				{
					return AccountCreationCompleteResult(AccountCreationCompleteResultCode.CouldNotFoundNormalUserGroup);
				}

				profile.UserGroupId = maxPriorityGroup.Value;
				#endregion SET PROFILE USER GROUP

				#region SET PROFILE

				using (var transaction = db.Database.BeginTransaction())
				{
					db.Users.Add(profile);

					if (agreementStates != null)
					{
						foreach (var item in agreementStates)
						{
							profile.UserAgreementStates.Add(new UserAgreementState()
							{
								UserAgreementId = item.UserAgreementId,
								AcceptState = item.AcceptState
							});
						}
					}

					await db.SaveChangesAsync();

					transaction.Commit();
				}

				// Clears the agreement states from the in-memory profile after the commit, so the
				// event carries none. The saved rows are unaffected.
				profile.UserAgreementStates.Clear();

				#region EVENT

				_eventSource.RaiseUserProfileChangeEvent(new ServerService.UserProfileEventArgs(profile.Id, profile, UserChangeType.Created));

				#endregion EVENT

				#endregion SET PROFILE
			}

			return AccountCreationCompleteResult(AccountCreationCompleteResultCode.Success, profile.Id);
		}

		#endregion METHODS
	}
}
