/*
 * Creates a deposit payment intent for a user and starts a payment with the provider linked to the
 * chosen payment method. The method is resolved first, then the currency is chosen and the user's
 * email is read. Inside one database transaction an intent row is inserted, and a payment request
 * carrying tax and receipt settings is sent through PaymentRequestService. Only after the
 * transaction commits is a real-time creation event published, and the caller receives the payment
 * URL or QR image. Any failure is written to both the database log and the ILogger and then
 * rethrown.
 */
using System;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.PaymentProviders;
using Gizmo.Server.Exceptions;
using Gizmo.Web.Api.Messaging;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SharedLib;
using SharedLib.Configuration;

namespace Gizmo.Server.Services.Repositories
{
	[Register(typeof(IPaymentIntentService))]
	public sealed class PaymentIntentService : IPaymentIntentService
	{
		#region Fields and Properties

		private readonly IGizmoDbContextProviderConcrete _dbContextProvider;
		private readonly PaymentRequestService _paymentRequestService;
		private readonly IRealTimeEventsService _eventService;
		private readonly ILogger _logger;
		private readonly IDatabaseLogService _databaseLog;

		/// <summary>
		/// Each option is read through CurrentValue at the point of use, so reloaded configuration
		/// applies to the next call without rebuilding the service.
		/// </summary>
		private readonly IOptionsMonitor<CurrencyOptions> _currencyOptions;
		private readonly IOptionsMonitor<BusinessOptions> _businessOptions;
		private readonly IOptionsMonitor<FinancialConfig> _financialOptions;
		private readonly IOptionsMonitor<TaxOptions> _taxOptions;

		private ILogger Logger => _logger;

		#endregion

		#region Constructor

		public PaymentIntentService(
			IGizmoDbContextProviderConcrete dbContextProvider,
			PaymentRequestService paymentRequestService,
			IRealTimeEventsService eventService,
			IOptionsMonitor<CurrencyOptions> currencyOptions,
			IOptionsMonitor<BusinessOptions> businessOptions,
			IOptionsMonitor<TaxOptions> taxOptions,
			IOptionsMonitor<FinancialConfig> financialOptions,
			IDatabaseLogService databaseLogService,
			ILogger<PaymentIntentService> logger)
		{
			_dbContextProvider = dbContextProvider;
			_paymentRequestService = paymentRequestService;
			_eventService = eventService;
			_currencyOptions = currencyOptions;
			_businessOptions = businessOptions;
			_financialOptions = financialOptions;
			_taxOptions = taxOptions;

			_databaseLog = databaseLogService;
			_logger = logger;
		}

		#endregion

		#region Methods

		public async Task<PaymentIntentCreateResultModel> PaymentIntentCreateAsync(PaymentIntentCreateParametersDepositModel parameters, CancellationToken cancellationToken = default)
		{
			try
			{
				using var dbContext = _dbContextProvider.GetDbNonProxyContext();

				var paymentMethod = await dbContext.DemandFindEntityAsync<PaymentMethod>(parameters.PaymentMethodId, cancellationToken);

				if (parameters.PaymentMethodId <= 0)
				{
					throw new PaymentException(PaymentExceptionErrorCode.PaymentMethodDidNotFound, parameters.PaymentMethodId);
				}

				var paymentProviderId = paymentMethod.PaymentProvider;

				// A payment method with no linked provider cannot be charged; the
				// PaymentRequestException thrown here is logged by the first catch block together
				// with its error code.
				if (!paymentProviderId.HasValue)
				{
					throw new PaymentRequestException("Payment method does not have an associated payment provider.", PaymentRequestExceptionErrorCode.ErrorWhenCreatingPaymentRequest);
				}

				var currency = _currencyOptions.CurrentValue.CurrencyCode;

				// The currency comes from configuration when it is set; when it is empty, a fixed
				// code is chosen by provider GUID: three providers give "RUB", one gives "EGP",
				// and any other gives "EUR".
				if (string.IsNullOrEmpty(currency))
				{
					currency = paymentProviderId switch
					{
						var invalid when invalid == ProviderGuids.TinkoffGuid ||
						                 invalid == ProviderGuids.CloudPaymentGuid ||
						                 invalid == ProviderGuids.PaySelectionGuid => "RUB",
						var invalid when invalid == ProviderGuids.OPayGuid => "EGP",
						_ => "EUR"
					};
				}

				// Only Email is projected. SingleOrDefaultAsync yields null when no user matches,
				// which the check below turns into EntityNotFoundException.
				var user = await dbContext.UsersMember
					.Where(userMember => userMember.Id == parameters.UserId)
					.Select(userMember => new { userMember.Email })
					.SingleOrDefaultAsync(cancellationToken);

				if (user is null)
				{
					throw new EntityNotFoundException(parameters.UserId, typeof(UserModel));
				}

				// The transaction covers both the intent insert and the provider request. If
				// anything before Commit throws, disposing the uncommitted transaction rolls the
				// insert back.
				using var transaction = dbContext.Database.BeginTransaction();

				// The configured deposit service name is used when it is not blank; otherwise the
				// amount is embedded, so an amount of 10 gives "Deposit of 10".
				string? prepareDescription()
				{
					if (string.IsNullOrWhiteSpace(_financialOptions.CurrentValue.DepositServiceName))
					{
						return $"Deposit of {parameters.Amount}";
					}

					return _financialOptions.CurrentValue.DepositServiceName;
				}

				var paymentIntent = new PaymentIntentDeposit
				{
					Amount = parameters.Amount,
					UserId = parameters.UserId,
					State = PaymentIntentState.Created,
					Provider = paymentProviderId!.Value,
					PaymentMethodId = parameters.PaymentMethodId
				};

				dbContext.PaymentIntents.Add(paymentIntent);
				// The intent is saved before the request is built, so the request refers to the
				// Guid of a row already written inside the open transaction.
				await dbContext.SaveChangesAsync(cancellationToken);

				var description = prepareDescription();

				var advancePaymentType = (AdvancePaymentTypes?)null;
				var isService = _financialOptions.CurrentValue.TreatDepositsAsService;
				var vatRate = (VatRates?)null;
				var taxSystem = (TaxSystems?)null;

				// Tax fields are filled only under the Ru54Fz global tax system and stay null
				// otherwise. TreatDepositsAsService chooses between the services and the products
				// tax system setting.
				if (_financialOptions.CurrentValue.GlobalTaxSystem == GlobalTaxSystems.Ru54Fz)
				{
					taxSystem = (TaxSystems)(isService
						? _financialOptions.CurrentValue.ServicesTaxSystemType
						: _financialOptions.CurrentValue.ProductsTaxSystemType);

					vatRate = _taxOptions.CurrentValue.DepositVATRate;
					advancePaymentType = _taxOptions.CurrentValue.DepositAdvancePaymentType;
				}

				var r = new PaymentRequestCreateParametersModel
				{
					Amount = parameters.Amount,
					Description = description,
					PaymentIntent = paymentIntent.Guid,
					Currency = currency,
					AdvancePaymentType = advancePaymentType,
					IsService = isService,
					VatRate = vatRate,
					TaxSystem = taxSystem,

					CancelUrl = null,
					SuccessUrl = null,

					BusinessVATNumber = _financialOptions.CurrentValue.BusinessVatId,
					BusinessWebSite = _businessOptions.CurrentValue.BusinessWebSite,
					CustomerEmail = user.Email ?? _businessOptions.CurrentValue.BusinessEmail,
					OnlineReceipt = paymentMethod.Options.HasFlag(PaymentMethodOptionType.IsReceiptEnabled)
				};

				var paymentRequestResult = await _paymentRequestService.PaymentRequestCreateAsync(r, paymentProviderId.Value, cancellationToken);

				// The commit happens only after the provider request has returned without
				// throwing.
				transaction.Commit();

				// The event is sent after the commit. If sending throws, the intent stays
				// committed, but the exception still reaches the catch blocks and is rethrown.
				await _eventService.WriteAsync(new PaymentIntentCreatedEventMessage()
				{
					Amount = parameters.Amount,

					Intent = paymentIntent.Guid,
					PaymentIntentType = PaymentIntentType.Deposit,
					UserId = paymentIntent.UserId,
					Provider = paymentIntent.Provider,

				}, cancellationToken);

				var result = new PaymentIntentCreateResultModel
				{
					PaymentIntent = paymentIntent.Guid,
					Provider = paymentIntent.Provider,
					PaymentUrl = paymentRequestResult.PaymentUrl,
					QrImage = paymentRequestResult.QrImage
				};

				return result;
			}
			catch (PaymentRequestException e)
			{
				// PaymentRequestException is caught before the general handler so that its message
				// and error code are recorded. The bare throw rethrows it with its stack trace
				// intact.
				_databaseLog.LogAddError($"Failed to create payment intent. Request error message: {e.Message}, error code: {e.ErrorCode}.", category: LogCategories.Transaction);

				Logger.LogError(e, "Failed to create payment intent. Payment request error message: {requestErrorMessage}, error code: {requestErrorCode}.", e.Message, e.ErrorCode);
				throw;
			}
			catch (Exception e)
			{
				// Every other exception is stored in wrapped form in the transaction log category
				// and then rethrown unchanged.
				_databaseLog.LogAddError("Failed to create payment intent.", _databaseLog.WrapException(e), LogCategories.Transaction);

				Logger.LogError(e, "Failed to create payment intent.");
				throw;
			}
		}

		private static TaxSystems? GetTaxSystem(FinancialConfig financialConfig)
		{
			var globalTaxSystem = financialConfig.GlobalTaxSystem;

			return null;
		}

		#endregion
	}
}
