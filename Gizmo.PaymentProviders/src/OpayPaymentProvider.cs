/*
 * Starts OPay cashier payments and turns OPay's signed notifications into payment events.
 * CreateAsync posts an order to the "cashier/create" endpoint of the injected HttpClient, with the
 * total in minor currency units, and returns the cashier URL plus an optional QR image.
 * HandleCallbackAsync reads the JSON body and checks its signature with the configured PrivateKey.
 * It then maps the payload status to a Completed or Canceled event and passes that to
 * HandlePaymentEventAsync. Callbacks that fail the signature check or have no status are answered
 * with OkResult and raise no event.
 */
using System.ComponentModel.DataAnnotations;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Gizmo.PaymentProviders.Models;
using Gizmo.PaymentProviders.Models.OPay;
using Gizmo.PaymentProviders.Models.OPay.OPayPaymentRequestData;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Gizmo.PaymentProviders;

[NameAttribute("OPay", "OPAY_PAYMENT_PROVIDER_NAME")]
[ExtendedDescriptionAttribute("OPay payment provider", "OPAY_PAYMENT_PROVIDER_DESCRIPTION")]
[Guid("4a04cf2f-db76-4030-9422-1ebb3984473c")]
[StoreOptionsType(typeof(OPayPaymentProviderOptions))]
public class OPayPaymentProvider : PaymentProviderBase<OPayPaymentProviderOptions>, IOPayPaymentProvider
{
    private readonly HttpClient _httpClient;
    private readonly IOptionsMonitor<OPayPaymentProviderOptions> _options;
    /// <summary>
    /// A relative path, resolved against the HttpClient's BaseAddress.
    /// </summary>
    private readonly string PaymentApiEndpoint = "cashier/create";

    private readonly JsonSerializerOptions _serializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    public OPayPaymentProvider(
        IOptionsMonitor<OPayPaymentProviderOptions> options,
        IPaymentProviderEventProcessor eventProcessor,
        HttpClient httpClient,
        ILogger<OPayPaymentProvider> logger)
        : base(options, eventProcessor, logger)
    {
        _httpClient = httpClient;
        _options = options;
    }

    public override async Task<PaymentProviderRequestCreateResult> CreateAsync(PaymentProviderRequestCreateParameters parameters,
        CancellationToken cancellationToken)
    {
        var request = new OPayPaymentRequest()
        {
            Amount = new OPayPaymentRequestAmount()
            {
                // https://documentation.opay-payments.com/reference/api-v3-overview-en
                // Minimum unit in CI is cent (1USD = 100Cents, 1NGN = 100Kobo). For example, if you want to charge 100NGN, you need to set value as 10000.
                Total = parameters.Amount * 100,
                Currency = parameters.Currency,
            },
            UserInfo = new OPayPaymentRequestUserInfo()
            {
                UserEmail = parameters.CustomerEmail ?? string.Empty,
            },
            ProductList = new List<OPayPaymentRequestProduct>()
            {
                new OPayPaymentRequestProduct()
                {
                    // The product price stays in major units, unlike Total above, so 100 becomes
                    // 10000 in Total but stays 100 here.
                    Price = parameters.Amount,
                    Quantity = 1,
                    Description = parameters.Description,
                    Name = parameters.Description,
                    ProductId = parameters.PaymentIntent.ToString()
                }
            },
            ReturnUrl = parameters.SuccessUrl ?? string.Empty,
            CancelUrl = parameters.CancelUrl ?? string.Empty,

            Reference = parameters.PaymentIntent.ToString(),
            ExpireAt = 30
        };

        var response = await _httpClient.PostAsJsonAsync(PaymentApiEndpoint, request, _serializerOptions, cancellationToken);
        response.EnsureSuccessStatusCode();

        // This read does not use _serializerOptions. A JSON null body becomes an empty response,
        // whose null Code yields an Error status and "Unspecified" texts.
        var json = await response.Content.ReadFromJsonAsync<OPayBaseResponse<OPayPaymentResponse>>(cancellationToken: cancellationToken) ?? new();

        var result = new PaymentProviderRequestCreateResult()
        {
            PaymentUrl = json.Data?.CashierUrl,
            StatusCode = json.Code == "00000" ? 0 : PaymentProviderRequestCreateStatusCode.Error,
            ProviderStatusCode = json.Code ?? "Unspecified",
            ProviderStatusMessage = json.Message ?? "Unspecified",
            QrImage = parameters.GenerateUrlQRCode ? QrGenerator.GetBase64QrImage(json.Data?.CashierUrl ?? string.Empty) : null
        };

        return result;
    }

    public override async Task<IActionResult> HandleCallbackAsync(HttpContext context)
    {
        using StreamReader reader = new (context.Request.Body);
        // The whole body is read as text first, so it can be logged and deserialized from the same
        // string.
        var responseString = await reader.ReadToEndAsync();

        OPayNotificationResponse payload = JsonSerializer.Deserialize<OPayNotificationResponse>(responseString, _serializerOptions) ?? new();

        Logger.LogTrace("Read following callback body: {json}", responseString);

        // The signature is checked before any payload field is used, so an unverified notification
        // never produces a payment event.
        if (!OPayVerificationHelper.VerifySignature(payload, _options.CurrentValue.PrivateKey))
        {
            Logger.LogWarning("Callback verification failed.");
            // It gets the same OkResult as a valid callback, but no event is raised.
            return OkResult();
        }

        var paymentStatus = payload.Payload.Status;

        if (string.IsNullOrWhiteSpace(paymentStatus))
        {
            Logger.LogWarning("Invalid payment status received in callback.");
            return OkResult();
        }
        
        var evt = new PaymentEvent()
        {
            Type = string.Compare(paymentStatus, "SUCCESS", ignoreCase: true) == 0 ? PaymentEventType.Completed : PaymentEventType.Canceled,
            Amount = payload.Payload.Amount / 100,
            PaymentIntent = Guid.Parse(payload.Payload.Reference),
            Provider = ProviderGuids.OPayGuid,
            TransactionId = payload.Payload.TransactionId,
            TransactionTime = payload.Payload.GetTimestamp(),
            Currency = payload.Payload.Currency
        };

        return await HandlePaymentEventAsync(evt);
    }
}
