/*
 * Connects the payment pipeline to the bank's acquiring HTTP API. CreateAsync registers a payment
 * through Init, then tries to fetch an SBP QR image through GetQr. HandleCallbackAsync verifies
 * status notifications and turns them into payment events. ChargeRecurrentPayAsync charges a saved
 * card by calling Init and then Charge. Each request is signed by TinkoffTokenGenerator from the
 * terminal ID and password, read from the options monitor on every call, so configuration changes
 * apply to the next request. All API calls go through one overloaded POST helper that throws on a
 * non-success HTTP status.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Gizmo.PaymentProviders.Enums;
using Gizmo.PaymentProviders.Models.Tinkoff;
using Gizmo.PaymentProviders.Models.Tinkoff.Receipt;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net;
using System.Text.Json.Serialization;

namespace Gizmo.PaymentProviders;

/// <summary>
/// Attributes expose a fixed GUID, display name, description and settings type; notification events
/// are tagged with ProviderGuids.TinkoffGuid instead.
/// </summary>
[Guid("44B56C9D-CFE9-43F5-A1A5-4328140FB9F0"),
 Name("Tinkoff", "TINKOFF_PAYMENT_PROVIDER_NAME"),
 ExtendedDescription("Tinkoff payment provider", "TINKOFF_PAYMENT_PROVIDER_DESCRIPTION"),
 StoreOptionsType(typeof(TinkoffPaymentProviderOptions))]
public class TinkoffPaymentProvider : PaymentProviderBase<TinkoffPaymentProviderOptions>, ITinkoffPaymentProvider
{
    private readonly HttpClient _httpClient;
    private readonly IOptionsMonitor<TinkoffPaymentProviderOptions> _options;

    /// <summary>
    /// These paths are relative, so the injected HttpClient needs a BaseAddress, or PostAsJsonAsync
    /// throws InvalidOperationException.
    /// </summary>
    private readonly string PaymentApiEndpoint = "/v2/Init/";
    private readonly string GetQrApiEndpoint = "/v2/GetQr/";
    private readonly string ChargeApiEndpoint = "/v2/Charge/";

    /// <summary>
    /// Requests multiply rubles by this and truncate to int (150.75 becomes 15075); notifications
    /// divide kopecks by it.
    /// </summary>
    private readonly int KopecksMul = 100; // kopecks in 1 rub
    private readonly int DefaultQnt = 1;

    /// <summary>
    /// Used only for outgoing bodies: null properties are omitted, which keeps an unset Receipt or
    /// NotificationURL out of the JSON; replies are read with ReadFromJsonAsync defaults.
    /// </summary>
    private readonly JsonSerializerOptions _serializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    /// <summary>
    /// Keeps its own reference to the options monitor so CurrentValue is read per request; the base
    /// class receives the same monitor.
    /// </summary>
    public TinkoffPaymentProvider(
        IOptionsMonitor<TinkoffPaymentProviderOptions> options,
        IPaymentProviderEventProcessor eventProcessor,
        HttpClient httpClient,
        ILogger<TinkoffPaymentProvider> logger)
        : base(options, eventProcessor, logger)
    {
        _httpClient = httpClient;
        _options = options;
    }

    public override async Task<PaymentProviderRequestCreateResult> CreateAsync(
        PaymentProviderRequestCreateParameters parameters,
        CancellationToken cancellationToken)
    {
        // An empty or whitespace ID or password stops the call here, before any HTTP request is
        // made.
        var terminal = new TinkoffTerminal(_options.CurrentValue.TerminalId, _options.CurrentValue.Password);

        if (string.IsNullOrWhiteSpace(terminal.TerminalId) || string.IsNullOrWhiteSpace(terminal.Password))
        {
            return new PaymentProviderRequestCreateResult
            {
                StatusMessage = "Terminal ID and password would have to be filled in",
                StatusCode = PaymentProviderRequestCreateStatusCode.Error
            };
        }

        // A non-2xx Init reply throws HttpRequestException, which, unlike the QR step below, is
        // not caught here.
        var paymentResponse = await GeneratePaymentUrlAsync(parameters, terminal, cancellationToken);

        if (!paymentResponse.Success)
        {
            return new PaymentProviderRequestCreateResult
            {
                StatusCode = PaymentProviderRequestCreateStatusCode.Error,
                ProviderStatusCode = paymentResponse.ErrorCode,
                ProviderStatusMessage = paymentResponse.Message
            };
        }

        // DataType must stay "IMAGE" because GetSbpToken hashes that literal; the terminal key
        // echoed by Init is sent, while the token uses the configured terminal ID.
        var sbpRequest = new TinkoffGetQrRequest
        {
            DataType            = "IMAGE",
            PaymentId           = paymentResponse.PaymentId,
            TerminalKey         = paymentResponse.TerminalKey,
            Token               = TinkoffTokenGenerator.GetSbpToken(_options.CurrentValue.TerminalId ?? "",
                                                                    _options.CurrentValue.Password ?? "",
                                                                    paymentResponse.PaymentId)
        };

        TinkoffGetQrResponse? sbpLinkResponse = null;
        string? nativeQrImage = null;

        // The QR step is best effort: an API refusal or any caught error only logs a warning, and
        // the method still reports Success with the payment URL.
        try
        {
            sbpLinkResponse = await GetApiResponseAsync(sbpRequest, cancellationToken);

            if (sbpLinkResponse.Success)
            {
                // The returned Data string is UTF-8 encoded and base64 encoded again before
                // becoming NativeQRImage.
                nativeQrImage = Convert.ToBase64String(Encoding.UTF8.GetBytes(sbpLinkResponse.Data));
            }
            else if (sbpLinkResponse.ErrorCode == "3001")
            {
                Logger.LogWarning("Received error 3001, SBP support is disabled.");
            }
            else
            {
                Logger.LogWarning("Failed to obtain native QR image. Provider message: {message}, error code: {errorCode}.", sbpLinkResponse.Message, sbpLinkResponse.ErrorCode);
            }
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.InternalServerError)
        {
            Logger.LogWarning("Internal server error, assuming demo terminal.");
        }
        catch (HttpRequestException ex)
        {
            Logger.LogWarning(ex, "Failed to obtain native QR image.");
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            Logger.LogWarning(ex, "Failed to obtain native QR image.");
        }
        catch (JsonException ex)
        {
            Logger.LogWarning(ex, "Failed to read native QR image response.");
        }

        // The provider code and message describe the QR call, falling back to "Unspecified" when
        // it threw before a response was assigned. QrImage is drawn locally only when
        // GenerateUrlQRCode is true; null or false leaves it null.
        return new PaymentProviderRequestCreateResult
        {
            PaymentUrl              = paymentResponse.PaymentUrl,
            StatusCode              = PaymentProviderRequestCreateStatusCode.Success,
            ProviderStatusCode      = sbpLinkResponse?.ErrorCode ?? "Unspecified",
            ProviderStatusMessage   = sbpLinkResponse?.Message ?? "Unspecified",
            QrImage                 = parameters.GenerateUrlQRCode == true ? QrGenerator.GetBase64QrImage(paymentResponse.PaymentUrl ?? "") : null,
            NativeQRImage           = nativeQrImage
        };
    }

    /// <summary>
    /// Every rejected or ignored notification still returns OkResult, so only a verified
    /// notification with a relevant status and a GUID order ID reaches HandlePaymentEventAsync.
    /// </summary>
    public override async Task<IActionResult> HandleCallbackAsync(HttpContext context)
    {
        string json = await new StreamReader(context.Request.Body).ReadToEndAsync();

        Logger.LogTrace("Read following callback body: {json}", json);

        // Default System.Text.Json options match property names case-sensitively; a JSON null body
        // yields an empty object whose null Token cannot equal the computed hash below.
        var notificationResponse = JsonSerializer.Deserialize<TinkoffNotificationResponse>(json) ??
                                   new TinkoffNotificationResponse();

        Logger.LogTrace("Handling payment callback with status {status}",
            notificationResponse.Status);

        // Verify Tinkoff callback token
        if (!TinkoffTokenGenerator.CheckNotificationToken(notificationResponse, Options.CurrentValue.Password ?? ""))
        {
            Logger.LogWarning("Callback verification failed.");
            return OkResult();
        }

        // The converter yields only its six mapped statuses or Unknown, so after this filter only
        // Confirmed and PartialRefunded continue.
        if (notificationResponse.PayStatus is
            TinkoffPaymentStatus.Unknown or
            TinkoffPaymentStatus.Authorized or
            TinkoffPaymentStatus.Reversed or
            TinkoffPaymentStatus.Refunded or
            TinkoffPaymentStatus.Rejected)
        {
            return OkResult();
        }

        // Guid validation
        if (!Guid.TryParse(notificationResponse.OrderId, out Guid guid))
        {
            Logger.LogError("Payment intent guid: {guid} is invalid.", notificationResponse.OrderId);
            return OkResult();
        }

        // Amount is cast to decimal before dividing, so 12345 kopecks becomes 123.45 instead of an
        // integer 123; Confirmed maps to Completed and the remaining PartialRefunded to Refunded.
        var paymentEvent = new PaymentEvent
        {
            Amount = (decimal)notificationResponse.Amount / KopecksMul,
            PaymentIntent = guid,
            Type = notificationResponse.PayStatus == TinkoffPaymentStatus.Confirmed ? PaymentEventType.Completed : PaymentEventType.Refunded,
            Provider = ProviderGuids.TinkoffGuid,
            TransactionId = notificationResponse.PaymentId.ToString(),
        };

        // The base class processes the event and supplies the action result sent back to the
        // caller.
        var retVal = await HandlePaymentEventAsync(paymentEvent);

        return retVal;
    }

    /// <summary>
    /// Charges a saved card: Init creates a new PaymentId for these parameters, then Charge links
    /// it to rebillId. Exceptions from either HTTP call propagate, and the Charge reply is returned
    /// unchanged.
    /// </summary>
    public async Task<TinkoffChargeResponse> ChargeRecurrentPayAsync(
        PaymentProviderRequestCreateParameters parameters,
        long rebillId,
        CancellationToken cancellationToken = new ())
    {
        var terminal = new TinkoffTerminal(_options.CurrentValue.TerminalId, _options.CurrentValue.Password);

        var state = await GeneratePaymentUrlAsync(parameters, terminal, cancellationToken);
        var paymentId = state.PaymentId;

        var request = new TinkoffChargeRequest
        {
            PaymentId   = paymentId,
            RebillId    = rebillId,
            TerminalKey = terminal.TerminalId,
            Token       = TinkoffTokenGenerator.GenerateChargeToken(terminal, paymentId, rebillId)
        };

        var response = await GetApiResponseAsync(request, cancellationToken);

        return response;
    }

    /// <summary>
    /// Builds an Init request for the intent, optionally with a single-item receipt, signs it and
    /// posts it.
    /// </summary>
    private async Task<TinkoffPaymentResponse> GeneratePaymentUrlAsync(PaymentProviderRequestCreateParameters parameters, TinkoffTerminal terminal, CancellationToken cancellationToken)
    {
        TinkoffReceipt? receipt = null;

        // generate online receipt for 54-FZ law
        if (parameters.OnlineReceipt)
        {
            // Defaults kept when an enum value matches no case below.
            string taxation = "osn";
            string tax = "vat0";
            string paymentMethod = "full_prepayment";

            switch (parameters.TaxSystem)
            {
                case TaxSystems.Osn:
                    taxation = "osn";
                    break;
                case TaxSystems.ErnvdO:
                    taxation = "usn_income_outcome";
                    break;
                case TaxSystems.PatentP:
                    taxation = "patent";
                    break;
                case TaxSystems.UsnD:
                    taxation = "usn_income";
                    break;
            }

            switch (parameters.VatRate)
            {
                case VatRates.VN:
                    tax = "none";
                    break;
                case VatRates.V0:
                    tax = "vat0";
                    break;
                case VatRates.V10:
                    tax = "vat10";
                    break;
                case VatRates.V20:
                    tax = "vat20";
                    break;
            }

            switch (parameters.AdvancePaymentType)
            {
                case AdvancePaymentTypes.WorkTask:
                    paymentMethod = "advance";
                    break;
                case AdvancePaymentTypes.CosmoResidue:
                    paymentMethod = "full_payment";
                    break;
                case AdvancePaymentTypes.Full:
                    paymentMethod = "full_prepayment";
                    break;
                case AdvancePaymentTypes.Prepayment:
                    paymentMethod = "prepayment";
                    break;
            }

            // One item carries the whole amount at quantity 1, so its price equals the request
            // Amount; 150.50 gives Price 15050.
            var item = new TinkoffReceiptItems
            {
                Name = parameters.Description,
                Price = (int)(parameters.Amount * KopecksMul),
                Quantity = DefaultQnt,
                Tax = tax,
                PaymentMethod = paymentMethod,
                PaymentObject = parameters.IsService == true ? "service" : "commodity",
                MeasurementUnit = "шт",
            };

            // A placeholder address is used when the customer email is null.
            receipt = new TinkoffReceipt
            {
                Taxation = taxation,
                Items = new List<TinkoffReceiptItems> { item },
                Email = parameters.CustomerEmail ?? "unknown@unknown.com"
            };
        }

        // SuccessURL and FailURL fall back to empty strings, which keeps them non-null, so
        // GetToken always includes them in the signature.
        var request = new TinkoffPaymentRequest
        {
            TerminalKey = terminal.TerminalId,
            Amount = (int)(parameters.Amount * KopecksMul),
            OrderId = parameters.PaymentIntent.ToString(),
            Description = parameters.Description ?? string.Empty,
            Receipt = receipt,
            Data = parameters.MetaData,
            SuccessURL = parameters.SuccessUrl ?? string.Empty,
            FailURL = parameters.CancelUrl ?? string.Empty,
            NotificationURL = null,
        };

        // Signing must follow every assignment above, since GetToken reads Description, Amount,
        // OrderId and both URLs from the request.
        var token = TinkoffTokenGenerator.GetToken(request, terminal);
        request.Token = token;

        var response = await GetApiResponseAsync(request, cancellationToken);
        return response;
    }

    /// <summary>
    /// Each overload posts to its endpoint, throws HttpRequestException carrying the status code on
    /// a non-2xx reply (the code CreateAsync filters on), and substitutes an empty response with
    /// Success false when the body is JSON null.
    /// </summary>
    private async Task<TinkoffPaymentResponse> GetApiResponseAsync(TinkoffPaymentRequest request, CancellationToken cancellationToken = default)
    {
        var httpResponse = await _httpClient.PostAsJsonAsync(PaymentApiEndpoint, request, _serializerOptions, cancellationToken);

        httpResponse.EnsureSuccessStatusCode();
        var response = await httpResponse.Content.ReadFromJsonAsync<TinkoffPaymentResponse>(cancellationToken: cancellationToken);

        return response ?? new TinkoffPaymentResponse();
    }

    /// <summary>
    /// Same pattern against the GetQr endpoint.
    /// </summary>
    private async Task<TinkoffGetQrResponse> GetApiResponseAsync(TinkoffGetQrRequest request, CancellationToken cancellationToken = default)
    {
        var httpResponse = await _httpClient.PostAsJsonAsync(GetQrApiEndpoint, request, _serializerOptions, cancellationToken);

        httpResponse.EnsureSuccessStatusCode();
        var response = await httpResponse.Content.ReadFromJsonAsync<TinkoffGetQrResponse>(cancellationToken: cancellationToken);

        return response ?? new TinkoffGetQrResponse();
    }

    /// <summary>
    /// Same pattern against the Charge endpoint.
    /// </summary>
    private async Task<TinkoffChargeResponse> GetApiResponseAsync(TinkoffChargeRequest request, CancellationToken cancellationToken = default)
    {
        var httpResponse = await _httpClient.PostAsJsonAsync(ChargeApiEndpoint, request, _serializerOptions, cancellationToken);

        httpResponse.EnsureSuccessStatusCode();
        var response = await httpResponse.Content.ReadFromJsonAsync<TinkoffChargeResponse>(cancellationToken: cancellationToken);

        return response ?? new TinkoffChargeResponse();
    }
}
