/*
 * Starts Kaspi payments and answers Kaspi's callbacks. CreateAsync posts a payment request to the
 * "/online" endpoint of the injected HttpClient and turns the reply into a create result, adding a
 * QR image when one is asked for. HandleCallbackAsync reads the query string and picks a handler
 * by its "command" value. "check" asks PaymentProcessor whether the payment intent is valid, and
 * "pay" sends a Completed payment event through the base class. The static Parse helpers validate
 * each query parameter and throw ArgumentException. Both handlers catch every exception and reply
 * with an Error result code instead.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using static Gizmo.PaymentProviders.Enums.KaspiEnums;
using Gizmo.PaymentProviders.Models;
using Gizmo.PaymentProviders.Models.Kaspi;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace Gizmo.PaymentProviders;

[NameAttribute("Kaspi", "KASPI_PAYMENT_PROVIDER_NAME")]
[ExtendedDescriptionAttribute("Kaspi payment provider", "KASPI_PAYMENT_PROVIDER_DESCRIPTION")]
[Guid("cfcde6e4-4aa5-423c-b7f2-66683f339437")]
[StoreOptionsType(typeof(KaspiPaymentProviderOptions))]
public sealed class KaspiPaymentProvider : PaymentProviderBase<KaspiPaymentProviderOptions>, IKaspiPaymentProvider
{
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly HttpClient _httpClient;
    private readonly IOptionsMonitor<KaspiPaymentProviderOptions> _options;
    /// <summary>
    /// Shared by the outgoing payment request, the reply read back from it, and the JSON written to
    /// callback responses. Names are camelCase, null properties are left out, and numbers sent as
    /// strings are still accepted when reading.
    /// </summary>
    private readonly JsonSerializerOptions _serializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    public KaspiPaymentProvider(Microsoft.Extensions.Logging.ILogger<KaspiPaymentProvider> logger,
        IOptionsMonitor<KaspiPaymentProviderOptions> options,
        HttpClient httpClient,
        IPaymentProviderEventProcessor paymentProcessor) :
        base(options, paymentProcessor, logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        _options = options;
    }

    public override async Task<PaymentProviderRequestCreateResult> CreateAsync(
        PaymentProviderRequestCreateParameters parameters,
        CancellationToken cToken)
    {
        try
        {
            // Any failure in CreatePayment lands in the catch below, including a missing
            // SuccessUrl, a non-success HTTP status or a JSON error.
            var result = await CreatePayment(parameters, cToken);

            return new PaymentProviderRequestCreateResult()
            {
                PaymentUrl = result.RedirectUrl,
                StatusCode = (PaymentProviderRequestCreateStatusCode)((int)result.Code == 0 ? 0 : 1),
                ProviderStatusCode = result.Code.ToString(),
                ProviderStatusMessage = result.Message,
                QrImage = parameters.GenerateUrlQRCode ? result.QrCodeImage ?? QrGenerator.GetBase64QrImage(result.RedirectUrl) : null,
            };
        }
        catch (Exception e)
        {
            return new PaymentProviderRequestCreateResult()
            {
                StatusMessage = e.Message,
                StatusCode = PaymentProviderRequestCreateStatusCode.Error,
            };
        }
    }

    public override async Task<IActionResult> HandleCallbackAsync(HttpContext context)
    {
        // Each query entry becomes one string. StringValues.ToString joins repeated values with
        // commas, so a repeated parameter fails the parse checks below.
        var query = context.Request.Query.ToDictionary(x => x.Key, x => x.Value.ToString());
        // A missing or unknown command throws here instead of producing an Error response, because
        // the try/catch blocks only live inside the two handlers.
        if (!query.TryGetValue("command", out var command))
        {
            throw new ArgumentException($"'command' parameter is missing.");
        }

        // The command match is exact and case-sensitive, so "Check" is rejected.
        KaspiToGizmoPaymentCheckResponse response = command switch
        {
            "check" => await CreateCheckCallback(query, context.RequestAborted),
            "pay" => await CreatePayCallback(query, context.RequestAborted),
            _ => throw new ArgumentException($"'command' parameter is invalid.")
        };

        return new JsonResult(response, _serializerOptions);
    }

    private async Task<GizmoToKaspiPaymentResponse> CreatePayment(PaymentProviderRequestCreateParameters parameters, CancellationToken cToken)
    {
        // SuccessUrl is the only return URL sent to Kaspi, so a request without one is refused
        // before any HTTP call is made.
        if (string.IsNullOrWhiteSpace(parameters.SuccessUrl))
        {
            throw new ArgumentException("Return url is missing.");
        }

        KaspiPaymentProviderOptions options = _options.CurrentValue;

        var request = new GizmoToKaspiPaymentRequest()
        {
            Service = options.ServiceId,
            RefererHost = options.RefererHost,
            ReturnUrl = parameters.SuccessUrl,
            Amount = parameters.Amount,
            GenerateQrCode = parameters.GenerateUrlQRCode,
            TranId = parameters.PaymentIntent.ToString(),
            OrderId = parameters.PaymentIntent.ToString(),
        };
        var response = await _httpClient.PostAsJsonAsync("/online", request, _serializerOptions, cToken);
        response.EnsureSuccessStatusCode();
        // The reply is read with the same serializer options, so a numeric code sent as a string
        // still deserializes.
        var gizmoResponse = await response.Content.ReadFromJsonAsync<GizmoToKaspiPaymentResponse>(_serializerOptions, cToken);

        return gizmoResponse!;
    }

    private async Task<KaspiToGizmoPaymentCheckResponse> CreateCheckCallback(IReadOnlyDictionary<string, string> query,
        CancellationToken cToken)
    {
        try
        {
            var txtId = ParseTxnId(query);
            var paymentIntent = ParseAccount(query);

            // The txn_id and account checks come first, so a malformed callback never reaches the
            // payment processor.
            PaymentValidationResult status = await PaymentProcessor.ValidatePaymentAsync(paymentIntent, cToken);

            var result = new KaspiToGizmoPaymentCheckResponse()
            {
                Result = status.State switch
                {
                    PaymentValidationResultState.InvalidPayment => KaspiToGizmoResultCode.NotFound,
                    PaymentValidationResultState.PaymentError => KaspiToGizmoResultCode.Declined,
                    PaymentValidationResultState.AlreadyProcessed => KaspiToGizmoResultCode.Paid,
                    PaymentValidationResultState.ValidPayment => KaspiToGizmoResultCode.Success,
                    _ => KaspiToGizmoResultCode.Error,
                },
                Sum = status.State == PaymentValidationResultState.ValidPayment ? status.Amount ?? throw new InvalidOperationException("Amount is required to be set.") : decimal.Zero,
                TxnId = txtId,
                Comment = status.Message,
            };

            return result;
        }
        catch (Exception exception)
        {
            // TxnId and Sum are left at their defaults here, so the error reply does not echo the
            // request.
            var result = new KaspiToGizmoPaymentCheckResponse()
            {
                Result = KaspiToGizmoResultCode.Error,
                Comment = exception.Message,
            };
            return result;
        }
    }

    private async Task<KaspiToGizmoPaymentPayResponse> CreatePayCallback(IReadOnlyDictionary<string, string> query,
        CancellationToken cToken)
    {
        try
        {
            // Parameters are parsed in this order, so the first missing or malformed one sets the
            // error Comment, for example "'sum' parameter is missing.".
            var sum = ParseSum(query);
            var txtId = ParseTxnId(query);
            var paymentIntent = ParseAccount(query);
            var txnDate = ParseTxnDate(query);

            PaymentEvent paymentEvent = new()
            {
                Type = PaymentEventType.Completed,
                Provider = ProviderGuids.KaspiGuid,
                Amount = sum,
                PaymentIntent = paymentIntent,
                TransactionId = txtId,
                TransactionTime = txnDate
            };
            // The event is processed by the base class, whose result is mapped below to Kaspi
            // result codes.
            PaymentEventProcessResult status = await PaymentEventProcessAsync(paymentEvent, cToken);

            var result = new KaspiToGizmoPaymentPayResponse()
            {
                Result = status switch
                {
                    PaymentEventProcessResult.Success => KaspiToGizmoResultCode.Success,
                    PaymentEventProcessResult.PaymentAlreadyCompleted => KaspiToGizmoResultCode.Paid,
                    PaymentEventProcessResult.PaymentNotFound => KaspiToGizmoResultCode.NotFound,
                    _ => KaspiToGizmoResultCode.Error,
                },
                Sum = sum,
                TxnId = txtId,
                PrvTxnId = txtId,
            };

            return result;
        }
        catch (Exception exception)
        {
            var result = new KaspiToGizmoPaymentPayResponse()
            {
                Result = KaspiToGizmoResultCode.Error,
                Comment = exception.Message,
            };
            return result;
        }
    }

    private static decimal ParseSum(in IReadOnlyDictionary<string, string> query)
    {
        if (!query.TryGetValue("sum", out var txtSum))
        {
            throw new ArgumentException($"'sum' parameter is missing.");
        }

        // NumberStyles.Any with the invariant culture accepts thousands separators and a decimal
        // point, so "1,500.25" parses to 1500.25.
        if (!decimal.TryParse(txtSum, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal sum))
        {
            throw new ArgumentException($"'sum' parameter is invalid.");
        }

        return sum;
    }

    private static string ParseTxnId(in IReadOnlyDictionary<string, string> query)
    {
        if (!query.TryGetValue("txn_id", out var txnId))
        {
            throw new ArgumentException($"'txn_id' parameter is missing.");
        }

        // The 18-character limit comes before the numeric check, so a 19-digit value is rejected
        // even if it would fit in a long. The parsed number is thrown away and the original text
        // is returned.
        if (txnId.Length > 18)
        {
            throw new ArgumentException($"'txn_id' parameter is invalid.");
        }

        if (!long.TryParse(txnId, out _))
        {
            throw new ArgumentException($"'txn_id' parameter is invalid.");
        }

        return txnId;
    }

    private static Guid ParseAccount(in IReadOnlyDictionary<string, string> query)
    {
        if (!query.TryGetValue("account", out var txtAccount))
        {
            throw new ArgumentException($"'account' parameter is missing.");
        }

        // Guid.TryParse accepts the standard Guid text formats, with or without hyphens or braces.
        if (!Guid.TryParse(txtAccount, out var account))
        {
            throw new ArgumentException($"'account' parameter is invalid.");
        }

        return account;
    }

    private static DateTime ParseTxnDate(in IReadOnlyDictionary<string, string> query)
    {
        if (!query.TryGetValue("txn_date", out var txtTxnDateTime))
        {
            throw new ArgumentException($"'txn_date' parameter is missing.");
        }

        // The value must be exactly 14 digits, in year, month, day, hour, minute and second order.
        // DateTimeStyles.None leaves the result's Kind as Unspecified.
        if (!DateTime.TryParseExact(txtTxnDateTime, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var txnDateTime))
        {
            throw new ArgumentException($"'txn_date' parameter is invalid.");
        }

        return txnDateTime;
    }
}
