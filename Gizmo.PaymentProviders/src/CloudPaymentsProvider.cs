/*
 * Creates payment orders through the Cloud Payments HTTP API and turns its signed, form-encoded
 * callbacks into payment events. CreateAsync first checks that a POST notification address is
 * registered. It may then build a fiscal receipt into the request metadata, and finally posts the
 * order and returns its payment URL. HandleCallbackAsync checks an HMAC-SHA256 of the raw callback
 * body against the Content-Hmac header, keyed with the configured password. It then reads the
 * invoice, amount and status fields, may start a recurring subscription from a card token, and
 * hands a PaymentEvent to the base class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Gizmo.PaymentProviders.Models.CloudPayments;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Gizmo.PaymentProviders;

/// <summary>
///     Cloud payments payment provider for Gizmo.PaymentProviders
/// </summary>
[Guid("0C3FB82B-D621-4E55-8811-5AEBF7FA40E5")]
[Name("Cloud payments", "CLOUD_PAYMENTS_PAYMENT_PROVIDER_NAME")]
[ExtendedDescription("Cloud payments payment provider", "CLOUD_PAYMENTS_PAYMENT_PROVIDER_DESCRIPTION")]
[StoreOptionsType(typeof(CloudPaymentsPaymentProviderOptions))]
public class CloudPaymentsProvider
    : PaymentProviderBase<CloudPaymentsPaymentProviderOptions>, ICloudPaymentsProvider
{
    /// <summary>
    /// Form field names read from the callback body in HandleCallbackAsync; the lookups are
    /// case-sensitive because the dictionary is built with the default comparer.
    /// </summary>
    private const string PaymentAmountKeyName = "PaymentAmount";
    private const string InvoiceIdKeyName = "InvoiceId";
    private const string TestModeKeyName = "TestMode";
    private const string StatusKeyName = "Status";
    private const string DateTimeKey = "DateTime";
    private const string CurrencyKey = "Currency";
    /// <summary>
    /// Value of the TestMode form field that marks a test payment; any other value, such as "0",
    /// counts as live.
    /// </summary>
    private const string IsTestFlag = "1";
    /// <summary>
    /// Only this exact, case-sensitive Status value yields a Completed event; every other status
    /// yields Failed.
    /// </summary>
    private const string CompletedPayStatus = "Completed";
    private const string TransactionIdKey = "TransactionId";
    private const string CardTokenName = "Token";
    /// <summary>
    /// Shared by all three request helpers; because the endpoints below are relative paths, the
    /// injected client must have a BaseAddress or each post throws.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly string CheckNotificationEndpoint = "/site/notifications/pay/get";

    private readonly string CreateSubscriptionEndpoint = "/subscriptions/create";
    private readonly string PaymentApiEndpoint = "/orders/create";

    /// <summary>
    /// Options come through a monitor, so HandleCallbackAsync sees a changed password on the next
    /// callback without a restart.
    /// </summary>
    public CloudPaymentsProvider(IOptionsMonitor<CloudPaymentsPaymentProviderOptions> options, HttpClient httpClient,
        ILogger<CloudPaymentsProvider> logger, IPaymentProviderEventProcessor paymentProcessor) : base(options,
        paymentProcessor, logger)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    ///     Создать заказ
    /// </summary>
    /// <param name="parameters"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public override async Task<PaymentProviderRequestCreateResult> CreateAsync(
        PaymentProviderRequestCreateParameters parameters, CancellationToken cancellationToken)
    {
        //проверяем на регистрацию вебхука в системе облачных платежей
        var checkResult = await GetCheckNotificationResponse(cancellationToken);
        // GetCheckNotificationResponse throws on a non-success HTTP status, so that case leaves
        // this method as an exception rather than reaching this error result.
        if (checkResult == null || !checkResult.Success || string.IsNullOrEmpty(checkResult.Model.Address) ||
            checkResult.Model.HttpMethod != "POST")
        {
            Logger.LogError("Webhook endpoint is not registered.");
            return new PaymentProviderRequestCreateResult
            {
                StatusMessage = "The Cloud Payments webhook endpoint is not registered.",
                StatusCode = PaymentProviderRequestCreateStatusCode.Error
            };
        }
        // здесь формируем чек
        //формированеи чека

        if (parameters.OnlineReceipt && !parameters.MetaData.ContainsKey("CloudPayments"))
        {
            /*
             *  Taxpayment systems:
                0 - General taxation system;
                1 - Simplified (income); *
                2 - Simplified (income minus expenses);
                3 - Unified tax on imputed income;
                4 - Unified agricultural tax;
                5 - Patent taxation system.
             */

            int? receiptTaxationSystem = null;
            // Only four tax systems are mapped, to codes 1, 2, 3 and 5; a null or any other value
            // leaves TaxationSystem null.
            if (parameters.TaxSystem != null)
                receiptTaxationSystem = parameters.TaxSystem switch
                {
                    TaxSystems.Simplification_Income => 1,
                    TaxSystems.SimplifiedExpense_Income => 2,
                    TaxSystems.Unified => 3,
                    TaxSystems.Patent => 5,
                    _ => receiptTaxationSystem
                };

            // Receipt item type code: 4 for a service, 1 otherwise.
            var receiptObjectType = parameters.IsService ? 4 : 1;

            /*
             * Payment type:
                0 - With full prepayment in advance;
                1 - With partial prepayment in advance;
                2 - With future payment;
                3 - With full payment and partial settlement on credit.
             */
            var receiptPaymentMethod = 4;
            // Defaults to 4 when no advance payment type is given; for example Partial maps to 2
            // and FutureAdvance to 3.
            if (parameters.AdvancePaymentType != null)
                receiptPaymentMethod = parameters.AdvancePaymentType switch
                {
                    AdvancePaymentTypes.Full => 1,
                    AdvancePaymentTypes.Partial => 2,
                    AdvancePaymentTypes.FutureAdvance => 3,
                    AdvancePaymentTypes.FullAdvanceAndPartialSettlement => 4,
                    _ => receiptPaymentMethod
                };


            // VatRates.Zero sends no VAT rate (null), which differs from Percent0_Vat, which sends
            // 0.
            int? receiptVatRate = null;
            if (parameters.VatRate != null)
                receiptVatRate = parameters.VatRate switch
                {
                    VatRates.Zero => null,
                    VatRates.Percent0_Vat => 0,
                    VatRates.Percent10_Vat => 10,
                    VatRates.Percent20_Vat => 20,
                    _ => receiptVatRate
                };

            // The receipt has a single item priced at the full amount with quantity 1, so Price
            // and Amount are equal.
            var receipt = new CloudPaymentsReceiptModelRequest
            {
                Email = parameters.CustomerEmail,
                TaxationSystem = receiptTaxationSystem,
                Items = new List<CloudPaymentsReceiptItemModel>
                {
                    new()
                    {
                        // Amounts are written with the invariant culture, so 150.5 becomes "150.5"
                        // and never "150,5".
                        Label = parameters.Description,
                        Object = receiptObjectType,
                        Method = receiptPaymentMethod,
                        Vat = receiptVatRate,
                        Amount = parameters.Amount.ToString(CultureInfo.InvariantCulture),
                        Price = parameters.Amount.ToString(CultureInfo.InvariantCulture),
                        Quantity = 1
                    }
                }
            };

            // Method 3 comes only from FutureAdvance; that case books the total as an advance
            // payment, and every other method books it as an electronic payment.
            if (receiptPaymentMethod == 3)
                receipt.Amounts = new List<CloudPaymentsReceiptsAmountModel>
                {
                    new()
                    {
                        AdvancePayment = parameters.Amount.ToString(CultureInfo.InvariantCulture)
                    }
                };
            else
                receipt.Amounts = new List<CloudPaymentsReceiptsAmountModel>
                {
                    new()
                    {
                        Electronic = parameters.Amount.ToString(CultureInfo.InvariantCulture)
                    },
                };

            // Uses default serializer options, so null fields such as Vat are written as null; the
            // result is stored as a string, so the receipt JSON ends up nested as text inside
            // JsonData.
            var request = JsonSerializer.Serialize(new { CustomerReceipt = receipt });
            parameters.MetaData.Add("CloudPayments", request);
        }

        // InvoiceId carries the payment intent GUID as text; HandleCallbackAsync parses the
        // InvoiceId form field back into a Guid.
        var requestPayment = new CloudPaymentsPaymentRequest
        {
            Amount = parameters.Amount,
            Description = parameters.Description,
            SuccessRedirectUrl = parameters.SuccessUrl,
            FailRedirectUrl = parameters.CancelUrl,
            Email = parameters.CustomerEmail,
            InvoiceId = parameters.PaymentIntent.ToString(),
            Currency = parameters.Currency,
            JsonData = JsonSerializer.Serialize(parameters.MetaData)
        };


        // A null response body is replaced with an empty response object, so the check below still
        // runs without a null reference.
        var response = await GetPayResponse(requestPayment, cancellationToken);

        // A failed call or a missing model is reported as an error with the gateway's message.
        if (!response.Success || response.Model == null)
        {
            return new PaymentProviderRequestCreateResult
            {
                StatusMessage = "Failed to create a payment link.",
                StatusCode = PaymentProviderRequestCreateStatusCode.Error,
                ProviderStatusMessage = response.Message
            };
        }

        // PaymentUrl falls back to an empty string, and the QR image, when requested, encodes the
        // same URL.
        return new PaymentProviderRequestCreateResult
        {
            PaymentUrl = response?.Model?.Url ?? string.Empty,

            StatusCode = PaymentProviderRequestCreateStatusCode.Success,
            QrImage = parameters.GenerateUrlQRCode
                ? QrGenerator.GetBase64QrImage(response?.Model?.Url ?? string.Empty)
                : null
        };
    }

    /// <summary>
    /// Every rejected or unreadable callback is logged and answered with OkResult rather than an
    /// error status; only a callback that passes every check reaches HandlePaymentEventAsync.
    /// </summary>
    public override async Task<IActionResult> HandleCallbackAsync(HttpContext context)
    {
        var key = Options.CurrentValue.Password;

        // Without a password the HMAC cannot be computed, so the callback is dropped before its
        // body is read.
        if (string.IsNullOrWhiteSpace(key))
        {
            Logger.LogWarning("Cannot process callback, password is not set.");
            return OkResult();
        }

        if (!context.Request.Headers.TryGetValue("Content-Hmac", out var sentData))
        {
            Logger.LogWarning("Content-Hmac header not present.");
            return OkResult();
        }

        if (!context.Request.Headers.TryGetValue("X-Content-Hmac", out var sentDataXHeader))
        {
            Logger.LogWarning("X-Content-Hmac header not present.");
            return OkResult();
        }

        // Buffering must be turned on before Form is read, because reading the form consumes the
        // body; the rewind below then lets the same bytes be hashed.
        context.Request.EnableBuffering();

        var form = context.Request.Form;
        var formDic = form.ToDictionary(x => x.Key, y => y.Value.ToString());

        context.Request.Body.Position = 0;
        // The hash covers the raw body bytes exactly as sent, not the parsed form values.
        var hash = await ComputeHashAsync(context.Request.Body, key, context.RequestAborted);

        // Compares the Base64 digest with the Content-Hmac header value as text, so any difference
        // in case or padding fails verification.
        if (hash != sentData)
        {
            Logger.LogWarning("Callback could not be verified.");
            return OkResult();
        }

        var metadata = new Dictionary<string, string>();
        // Data is read as a flat map of string values; malformed JSON is logged and the map stays
        // empty, so processing continues without metadata.
        if (formDic.TryGetValue("Data", out var jsonData))
        {
            try
            {
                if (!string.IsNullOrEmpty(jsonData))
                    metadata = JsonSerializer.Deserialize<Dictionary<string, string>>(jsonData) ??
                               new Dictionary<string, string>();
            }
            catch (JsonException ex)
            {
                Logger.LogError(ex, "Failed to deserialize metadata object, metadata json:{jsonData}", jsonData);
            }
        }


        if (!formDic.TryGetValue(InvoiceIdKeyName, out var guidString))
        {
            Logger.LogError("Payment intent guid not provided.");
            return OkResult();
        }

        if (!Guid.TryParse(guidString, out var paymentIntent))
        {
            Logger.LogError("Payment intent guid: {guid} is invalid.", guidString);
            return OkResult();
        }

        if (!formDic.TryGetValue(PaymentAmountKeyName, out var paymentAmountString))
        {
            Logger.LogError("Payment amount not provided.");
            return OkResult();
        }

        // NumberStyles.Number allows a sign and thousands separators, so "1,234.50" parses as
        // 1234.50.
        if (!decimal.TryParse(paymentAmountString, NumberStyles.Number, CultureInfo.InvariantCulture, out var paymentAmount))
        {
            Logger.LogError("Payment amount is invalid, request amount: {amount}.", paymentAmountString);
            return OkResult();
        }

        // A missing transaction id or currency only logs a warning, and the event carries null for
        // that field.
        if (!formDic.TryGetValue(TransactionIdKey, out var transactionId))
        {
            Logger.LogWarning("Transaction id not provided.");
        }

        if (!formDic.TryGetValue(DateTimeKey, out var dateTimeString))
        {
            Logger.LogWarning("Transaction time not provided.");
        }

        // A missing DateTime field leaves the string null, TryParse fails, and the event uses the
        // current UTC time; parsing uses the current culture.
        if (!DateTime.TryParse(dateTimeString, out var transactionTime))
        {
            Logger.LogWarning("Transaction time is invalid, using current (UTC) time instead.");
            transactionTime = DateTime.UtcNow;
        }

        if (!formDic.TryGetValue(CurrencyKey, out var currency))
        {
            Logger.LogWarning("Payment currency not provided.");
        }

        // The indexer is used here, so the Status field is read directly with no TryGetValue
        // fallback.
        var isSuccess = formDic[StatusKeyName] == CompletedPayStatus;

        var isTestMode = formDic[TestModeKeyName] == IsTestFlag;


        // A subscription is attempted only when the metadata has an integer Period and the form
        // carries a card Token; without both, the method goes straight to the payment event.
        if (metadata.Any())
            if (metadata.TryGetValue("Period", out var periodString)
                && formDic.TryGetValue(CardTokenName, out var cardToken) &&
                int.TryParse(periodString, out var period))
            {
                // есть подписка и токен пользователя
                // создаем рекурент шаблон
                var recurrent = new CloudPaymentsCreateSubscriptionRequest()
                {
                    Token = cardToken,
                    Period = period,
                    Description = $"Subscription for {period} months.",

                    StartDate = DateTime.Now.AddMonths(period).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss"),

                };
                recurrent.AccountId = "test";
                recurrent.Email = "test@test.ru";
                recurrent.Amount = 200;
                // This call passes no cancellation token, so the subscription request is not
                // cancelled when the callback request is aborted.
                var recurrentResult =
                    await CreateSubscription(recurrent);
                
                var recurrentId = recurrentResult?.Model?.Id;
            }

        // TestMode is not copied into the event; only success or failure decides the event type.
        var @event = new PaymentEvent
        {
            Amount = paymentAmount,
            Provider = ProviderGuids.CloudPaymentGuid,
            Type = isSuccess ? PaymentEventType.Completed : PaymentEventType.Failed,
            PaymentIntent = paymentIntent,
            TransactionId = transactionId,
            TransactionTime = transactionTime,
            Currency = currency
        };

        return await HandlePaymentEventAsync(@event);

    }

    /// <summary>
    ///     Высчитывает hash
    /// </summary>
    /// <param name="stream"></param>
    /// <param name="keyString"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    private static async Task<string> ComputeHashAsync(Stream stream, string keyString,
        CancellationToken cancellationToken)
    {
        // The password is turned into the HMAC key as UTF-8 bytes.
        var key = Encoding.UTF8.GetBytes(keyString);

        using var hmac = new HMACSHA256(key);
        // Reads the stream from its current position to the end, which is why the caller rewinds
        // the body first.
        var bytes = await hmac.ComputeHashAsync(stream, cancellationToken);

        // Base64 matches the text form in which the digest is compared with the header.
        return Convert.ToBase64String(bytes);
    }

    private async Task<CloudPaymentsPaymentResponse> GetPayResponse(CloudPaymentsPaymentRequest request,
        CancellationToken cancellationToken)
    {
        // The options only affect writing here, and WhenWritingNull leaves null request properties
        // out of the JSON.
        var result = await _httpClient.PostAsJsonAsync(PaymentApiEndpoint, request,
            new JsonSerializerOptions() { PropertyNameCaseInsensitive = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull }, cancellationToken);
        
        // The HTTP status is not checked; the body is deserialized with web defaults, which match
        // property names regardless of case.
        var jsonResult = await result.Content.ReadFromJsonAsync<CloudPaymentsPaymentResponse>(cancellationToken: cancellationToken);

        return jsonResult ?? new CloudPaymentsPaymentResponse();
    }

    private async Task<CloudPaymentsCheckNotificationResponse> GetCheckNotificationResponse(
        CancellationToken cancellationToken)
    {
        var result = await _httpClient.PostAsJsonAsync(CheckNotificationEndpoint,
            new CloudPaymentsCheckNotificationRequest(), new JsonSerializerOptions() { PropertyNameCaseInsensitive = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull}, cancellationToken);

        // Unlike the other two helpers, this one throws HttpRequestException on a non-success
        // status before it reads the body.
        result.EnsureSuccessStatusCode();
        var jsonResult = await result.Content.ReadFromJsonAsync<CloudPaymentsCheckNotificationResponse>(cancellationToken: cancellationToken);

        return jsonResult ?? new CloudPaymentsCheckNotificationResponse();

    }

    /// <summary>
    /// The status code is not checked; a JSON error in the response body is caught and logged,
    /// while transport errors from the post still throw.
    /// </summary>
    private async Task<CloudPaymentsCreateSubscriptionResponse> CreateSubscription(CloudPaymentsCreateSubscriptionRequest request, CancellationToken cancellationToken = default)
    {
        var result = await _httpClient.PostAsJsonAsync(CreateSubscriptionEndpoint, request, new JsonSerializerOptions() { PropertyNameCaseInsensitive = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull }
            , cancellationToken );
        CloudPaymentsCreateSubscriptionResponse jsonResult = null;
        try
        {
            jsonResult = await result.Content.ReadFromJsonAsync<CloudPaymentsCreateSubscriptionResponse>(cancellationToken: cancellationToken);
        }
        catch (JsonException ex)
        {
            Logger.LogError(ex, "Failed to read subscription response.");
        }
        // A null, empty or unreadable body gives a blank response whose Model is null.
        return jsonResult ?? new CloudPaymentsCreateSubscriptionResponse();
    }
}
