/*
 * Creates PaySelection web payments and verifies their payment webhooks. CreateAsync can build a
 * fiscal receipt from the create parameters. It serializes the whole request once, signs that
 * exact text with an HMAC-SHA256 of the configured secret, and posts it. A 201 response body is
 * then returned as the payment URL. HandleCallbackAsync needs the site-id and signature headers,
 * rebuilds the signed string from method, request URL, site id and raw body, and checks it first
 * with an https URL, then with http. Only a verified "Payment" notification with a GUID order id
 * and a parseable amount becomes a Completed event for the base class; every early exit answers
 * 200 OK.
 */
#nullable enable
using System;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Gizmo.PaymentProviders.Models.PaySelection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Gizmo.PaymentProviders;

/// <summary>
/// PaySelection payment provider
/// </summary>
[Name("Pay Selection", "PAYSELECTION_PAYMENT_PROVIDER_NAME")]
[ExtendedDescription("PaySelection payment provider", "PAYSELECTION_PAYMENT_PROVIDER_DESCRIPTION")]
[StoreOptionsType(typeof(PaySelectionProviderOptions))]
[System.Runtime.InteropServices.Guid(ProviderGuids.PaySelection)]
public class PaySelectionProvider : PaymentProviderBase<PaySelectionProviderOptions>, IPaySelectionProvider
{
    /// <summary>
    /// PaymentApiEndpoint is relative, so this client must carry a BaseAddress; otherwise
    /// HttpClient.PostAsync throws InvalidOperationException.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Read through CurrentValue on every call, so a changed SecretKey or SiteId takes effect on
    /// the next request or callback without recreating the provider.
    /// </summary>
    private readonly IOptionsMonitor<PaySelectionProviderOptions> _options;

    /// <summary>
    /// These options are used for the outgoing request body, which the signature is computed over.
    /// </summary>
    private readonly JsonSerializerOptions _serializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };

    /// <summary>
    /// Joined to the client's BaseAddress by PostAsync.
    /// </summary>
    private readonly string PaymentApiEndpoint = "/webpayments/create";

    /// <summary>
    /// Creates a new instance
    /// </summary>
    /// <param name="options"></param>
    /// <param name="eventProcessor"></param>
    /// <param name="httpClient"></param>
    /// <param name="logger"></param>
    public PaySelectionProvider(IOptionsMonitor<PaySelectionProviderOptions> options,
        IPaymentProviderEventProcessor eventProcessor,
        HttpClient httpClient,
        ILogger<PaySelectionProvider> logger) : base(options, eventProcessor, logger)
    {
        _httpClient = httpClient;
        // Kept next to the base Options so the typed CurrentValue can be read directly in this
        // class.
        _options = options;
    }

    /// <inheritdoc />
    public override async Task<PaymentProviderRequestCreateResult> CreateAsync(
        PaymentProviderRequestCreateParameters parameters, CancellationToken cancellationToken)
    {
        // Stays null when no online receipt is wanted; the WhenWritingNull setting then leaves
        // ReceiptData out of the posted JSON, and so out of the signed text.
        PaySelectionReceiptData? receiptData = null;

        // Every receipt field below is derived from the same parameters, so the receipt, its
        // single item, its VAT line and its payment all carry the same rounded amount.
        if (parameters.OnlineReceipt)
        {
            var taxSystem = "usn_income";
            // A null TaxSystem, or an enum value not listed in the switch, keeps the "usn_income"
            // default.
            if (parameters.TaxSystem is { } ts)
            {
                switch (ts)
                {
                    case TaxSystems.OSN:
                        taxSystem = "osn";
                        break;
                    case TaxSystems.USN:
                        taxSystem = "usn_income";
                        break;
                    case TaxSystems.USN_WITH_OUTCOMES:
                        taxSystem = "usn_income_outcome";
                        break;
                    case TaxSystems.PATENT_OSN:
                        taxSystem = "patent";
                        break;
                }
            }

            // A null AdvancePaymentType, or one not listed, keeps "full_payment", the same string
            // BASIC maps to.
            var paymentType = "full_payment";
            if (parameters.AdvancePaymentType is { } apt)
            {
                switch (apt)
                {
                    case AdvancePaymentTypes.ADVANCE:
                        paymentType = "advance";
                        break;
                    case AdvancePaymentTypes.BASIC:
                        paymentType = "full_payment";
                        break;
                    case AdvancePaymentTypes.FULL_ADVANCE:
                        paymentType = "full_prepayment";
                        break;
                    case AdvancePaymentTypes.PREPAYMENT:
                        paymentType = "prepayment";
                        break;
                }
            }

            // A null VatRate or an unlisted value keeps "vat0". NONE maps to "none", which the VAT
            // sum below treats as zero.
            var vatType = "vat0";
            if (parameters.VatRate is { } vr)
            {
                switch (vr)
                {
                    case VatRates.NONE:
                        vatType = "none";
                        break;
                    case VatRates.VAT_RATE_0:
                        vatType = "vat0";
                        break;
                    case VatRates.VAT_RATE_10:
                        vatType = "vat10";
                        break;
                    case VatRates.VAT_RATE_20:
                        vatType = "vat20";
                        break;
                }
            }

            // decimal.Round with two places uses banker's rounding: 10.125 becomes 10.12 and
            // 10.135 becomes 10.14. The same rounding is repeated for every amount field below.
            var amountTotal = decimal.Round(parameters.Amount, 2);

            // The total includes VAT, so the VAT is its included part, e.g. 1200.00 at VAT_RATE_20
            // gives 200.00 and 1100.00 at VAT_RATE_10 gives 100.00; any other rate gives 0.
            var vatSum = parameters.VatRate == VatRates.VAT_RATE_10
                ? decimal.Round((amountTotal * 10 / 110), 2)
                : parameters.VatRate == VatRates.VAT_RATE_20
                    ? decimal.Round((amountTotal * 20 / 120), 2)
                    : 0;

            // Receipt and Client are filled with nested initializers that have no new. They set
            // properties on instances that PaySelectionReceiptData already holds, so those objects
            // must exist after construction.
            receiptData = new PaySelectionReceiptData
            {
                Receipt =
                {
                    Total = decimal.Round(parameters.Amount, 2),
                    Client =
                    {
                        Email = parameters.CustomerEmail
                    },
                    Company = new PaySelectionCompany
                    {
                        INN = parameters.BusinessVATNumber ?? string.Empty,
                        Sno = taxSystem,
                        PaymentAddress = parameters.BusinessWebSite ?? string.Empty
                    }
                }
            };

            //Add receipt items
            receiptData.Receipt.Items.Add(new PaySelectionReceiptItem
            {
                Name = parameters.Description,
                Price = decimal.Round(parameters.Amount, 2),
                Sum = decimal.Round(parameters.Amount, 2),
                Total = decimal.Round(parameters.Amount, 2),
                Quantity = 1,
                PaymentObject = parameters.IsService ? 4 : 1,
                PaymentMethod = paymentType,
                Vat = new PaySelectionReceiptItemVat
                {
                    Type = vatType
                }
            });

            //Add receipt VATs
            receiptData.Receipt.Vats.Add(new PaySelectionReceiptVat
            {
                Type = vatType,
                Sum = vatSum
            });

            //Add payment type
            receiptData.Receipt.Payments.Add(new PaySelectionReceiptPayment
            {
                Type = 1,
                Sum = decimal.Round(parameters.Amount, 2)
            });
        }

        //Create the payment request
        var paySelectionPaymentRequest = new PaySelectionPaymentRequest
        {
            ReceiptData = receiptData,
            PaymentRequest =
            {
                Currency = parameters.Currency,
                OrderId = parameters.PaymentIntent.ToString(),
                Amount = parameters.Amount.ToString("0.00", CultureInfo.InvariantCulture),
                Description = parameters.Description,
                ExtraData = new PaySelectionPaymentExtraData
                {
                    SuccessUrl = parameters.SuccessUrl,
                    DeclineUrl = parameters.CancelUrl
                }
            },
            CustomerInfo = new PaySelectionCustomerInfo()
            {
                ReceiptEmail = parameters.CustomerEmail,
                Email = parameters.CustomerEmail
            }
        };

        //Add the query headers
        _httpClient.DefaultRequestHeaders.Add("X-REQUEST-ID", parameters.PaymentIntent.ToString());
        // Headers are added to the shared client's DefaultRequestHeaders, so they stay on the
        // client for later calls. The signed text is the posted body.
        var body = JsonSerializer.Serialize(paySelectionPaymentRequest, _serializerOptions);
        // The secret is used untrimmed here, while callback verification trims it first.
        _httpClient.DefaultRequestHeaders.Add("X-REQUEST-SIGNATURE",
            CalcSignature(body, _options.CurrentValue.SecretKey));

        //Send request for the creating a new payment
        var response = await _httpClient.PostAsync(PaymentApiEndpoint, new StringContent(body, Encoding.UTF8, "application/json"), cancellationToken);

        // Only 201 Created counts as success; any other status, 200 included, is read as an error
        // body. A non-JSON error body makes ReadFromJsonAsync throw JsonException, and nothing
        // here catches it.
        if (response.StatusCode != HttpStatusCode.Created)
        {
            // A literal JSON null body gives an empty response, so ProviderStatusCode and
            // ProviderStatusMessage then come from its default Code and Description.
            var error = await response.Content.ReadFromJsonAsync<PaySelectionPaymentResponse>(
                cancellationToken: cancellationToken) ?? new PaySelectionPaymentResponse();
                
            return new PaymentProviderRequestCreateResult
            {
                StatusMessage = "Failed to create a payment link.",
                StatusCode = PaymentProviderRequestCreateStatusCode.Error,
                ProviderStatusCode = error.Code,
                ProviderStatusMessage = error.Description ?? error.Code,
            };
        }

        // The success body is parsed as a JSON string value, so a quoted URL is unquoted. A JSON
        // null gives an empty string.
        var result = await response.Content.ReadFromJsonAsync<string>(cancellationToken: cancellationToken) ??
                     string.Empty;
        
        // The QR image encodes the same URL returned in PaymentUrl.
        return new PaymentProviderRequestCreateResult
        {
            PaymentUrl = result,
            StatusCode = PaymentProviderRequestCreateStatusCode.Success,
            QrImage = parameters.GenerateUrlQRCode ? QrGenerator.GetBase64QrImage(result ?? string.Empty) : null
        };
    }

    /// <summary>
    /// Executes the webhook callback
    /// </summary>
    /// <param name="context"><see cref="HttpContext"/> provdied</param>
    /// <returns></returns>
    public override async Task<IActionResult> HandleCallbackAsync(HttpContext context)
    {
        //Get header values for X-SITE-ID and X-WEBHOOK-SIGNATURE
        if (context.Request.Headers["X-SITE-ID"].FirstOrDefault() is not
                {
                } siteId ||
            context.Request.Headers["X-WEBHOOK-SIGNATURE"].FirstOrDefault() is not
                {
                } webhookSign)
        {
            // Missing either header ends processing with 200 OK rather than a failure status. Only
            // HandlePaymentEventAsync can yield a 500, and only for InvalidState.
            Logger.LogWarning("Callback verification failed.");
            return OkResult();
        }

        Logger.LogInformation("SiteId: {siteId}", siteId);
        Logger.LogInformation("Webhook signature: {webhookSign}", webhookSign);

        //Read the JSON response
        var body = await new StreamReader(context.Request.Body, Encoding.UTF8).ReadToEndAsync();
        Logger.LogTrace("Read following callback body: {json}", body);
        // Deserialized with default, case-sensitive options. A literal null body yields an empty
        // response, which then goes through the Event check below.
        var notificationResponse =
            JsonSerializer.Deserialize<PaySelectionNotificationResponse>(body) ??
            new PaySelectionNotificationResponse();
        //Validate the request
        if (notificationResponse.Event != "Payment")
        {
            // Non-payment events are acknowledged with 200 and never reach the event processor.
            Logger.LogWarning("Notification event is not Payment.");
            return OkResult();
        }
        
        // Logs only whether the key is non-blank and longer than 10 characters, never the key
        // itself.
        Logger.LogInformation("Secret Key present: {key}",
            !string.IsNullOrWhiteSpace(_options.CurrentValue.SecretKey) && _options.CurrentValue.SecretKey.Length > 10);
        
        //Calculate signature
        var orgJson = body;
        // The URL is rebuilt from the host, port and path this server sees. It must equal the URL
        // the provider signed, or verification fails. The port part is left out when the request
        // has none.
        var stringToSign = CreateCheckingQuery(orgJson, context.Request.Host.Host, context.Request.Host.Port?.ToString() ?? "", context.Request.Path.Value ?? string.Empty);
        // The secret is trimmed here, so surrounding whitespace in the configured value does not
        // affect callback checks.
        var calculatedSignature = CalcSignature(stringToSign, _options.CurrentValue.SecretKey.Trim());
        Logger.LogInformation("Calculated signature.");

        // An ordinal string compare: CalcSignature yields lowercase hex, so a header in uppercase
        // hex would not match.
        if (calculatedSignature != webhookSign)
        {
            //Callback signature verification fails.
            Logger.LogWarning("Callback signature verification failed.");

            Logger.LogInformation("Trying to fix JSON payload.");
            orgJson = body;
            // The second attempt differs only in the scheme, using "http" instead of the default
            // "https". The body and host are unchanged, so this covers requests whose scheme
            // differs between sender and receiver.
            stringToSign = CreateCheckingQuery(orgJson, context.Request.Host.Host, context.Request.Host.Port?.ToString() ?? "", context.Request.Path.Value ?? string.Empty, "http");
            calculatedSignature = CalcSignature(stringToSign, _options.CurrentValue.SecretKey.Trim());
            Logger.LogInformation("Calculated signature.");
            if (calculatedSignature != webhookSign)
            {
                Logger.LogWarning("Attempt to fix JSON is unsuccessful");
                return OkResult();
            }
        }

        // OrderId is expected to be the PaymentIntent GUID that CreateAsync sent as OrderId.
        // Anything unparseable is logged and acknowledged.
        if (!Guid.TryParse(notificationResponse.OrderId, out var paymentIntent))
        {
            Logger.LogError("Payment intent guid: {guid} is invalid.", notificationResponse.OrderId);
            return OkResult();
        }

        // The amount is parsed with the invariant culture, so a dot is the decimal separator
        // whatever the server's settings.
        if (!decimal.TryParse(notificationResponse.Amount, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
        {
            Logger.LogError("Payment amount: {amount} is invalid.", notificationResponse.Amount);
            return OkResult();
        }

        // Event is always "Payment" at this point, so Type is always Completed here.
        var evt = new PaymentEvent
        {
            Amount = amount,
            PaymentIntent = paymentIntent,
            Type = notificationResponse.Event == "Payment"
                ? PaymentEventType.Completed
                : PaymentEventType.Failed,
            Provider = ProviderGuids.PaySelectionGuid,
            TransactionId = notificationResponse.TransactionId,
        };

        // The base class maps the processing result to the HTTP answer: 500 only for InvalidState,
        // 200 for everything else.
        var result = await HandlePaymentEventAsync(evt);
        return result;
    }

    /// <summary>
    /// Calculates the signature for the request
    /// </summary>
    /// <param name="body">JSON body of request</param>
    /// <param name="siteSecretValue">Secret value provided by PaySelection</param>
    /// <returns></returns>
    // in case of POST HTTP request
    private static string CalcSignature(string body, string siteSecretValue)
    {
        // HMAC-SHA256 keyed with the UTF-8 bytes of the secret over the UTF-8 bytes of the text.
        // The result is always 64 hex characters.
        using var hmacSha256 = new System.Security.Cryptography.HMACSHA256(Encoding.UTF8.GetBytes(siteSecretValue));
        var hashValue = hmacSha256.ComputeHash(Encoding.UTF8.GetBytes(body));
        // BitConverter gives a form like "AB-01-FF"; removing the dashes and lowercasing turns it
        // into "ab01ff".
        var str = BitConverter.ToString(hashValue).Replace("-", "").ToLower();
        return str;
    }

    /// <summary>
    /// Creates the string that is signed to verify a callback
    /// </summary>
    /// <param name="json"></param>
    /// <param name="host"></param>
    /// <param name="port"></param>
    /// <param name="path"></param>
    /// <param name="protocol"></param>
    /// <returns></returns>
    private string CreateCheckingQuery(string json, string host, string port, string path, string protocol = "https")
    {
        var stringBuilder = new StringBuilder();
        var formedHost = $"{protocol}://{host}{(!string.IsNullOrWhiteSpace(port) ? ":" + port : "")}{path ?? string.Empty}";
        Logger.LogInformation("Host: {host}", formedHost);

        // For Callback only body string is needed
        stringBuilder.Append("POST\n");

        // Add full path to request without parameters
        stringBuilder.Append(formedHost + "\n");

        // Append site id value
        stringBuilder.Append(_options.CurrentValue.SiteId + "\n");

        // Append JSON request
        stringBuilder.Append(json);
        // Logs the whole signed string, including the raw callback body, at Information level.
        Logger.LogInformation("Query for checking: {query}", stringBuilder.ToString());
        return stringBuilder.ToString();
    }
}
