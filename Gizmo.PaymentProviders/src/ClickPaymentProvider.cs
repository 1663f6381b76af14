/*
 * Connects store payments to the Click payment service in two directions. Outgoing, CreateAsync
 * builds a hosted payment URL from the configured service and merchant ids, the amount and the
 * payment intent, with an optional QR image of that URL. Incoming, HandleCallbackAsync reads the
 * posted form into a dictionary, throws if the callback reports a nonzero error, and dispatches on
 * the action value to the prepare or complete handler. Both handlers parse each field through
 * small Result-returning getters, rebuild the MD5 signature from those fields and the secret key,
 * and only then consult the payment processor, turning any failure into a response that carries a
 * Click result code.
 */
using System.Runtime.InteropServices;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Gizmo.PaymentProviders.Models.Click;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Mvc;
using static Gizmo.PaymentProviders.Enums.ClickEnums;

namespace Gizmo.PaymentProviders;

/// <summary>
/// https://docs.click.uz/click-button/
/// </summary>
[Guid("ba25b768-d945-4977-b9a4-34e86453109d")]
[Name("Click.uz", "CLICK_PAYMENT_PROVIDER_NAME")]
[ExtendedDescription("Click.uz payment provider", "CLICK_PAYMENT_PROVIDER_DESCRIPTION")]
[StoreOptionsType(typeof(ClickPaymentProviderOptions))]
public sealed class ClickPaymentProvider : PaymentProviderBase<ClickPaymentProviderOptions>, IClickPaymentProvider
{
    /// <summary>
    /// Shared by sign_time parsing and by rebuilding the signed string, so a parsed time formats
    /// back to the same 19 characters that were signed.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd HH:mm:ss";
    private readonly ILogger _logger;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Kept alongside the base class copy so every use reads CurrentValue, and configuration
    /// changes apply to the next URL or callback.
    /// </summary>
    private readonly IOptionsMonitor<ClickPaymentProviderOptions> _options;

    public ClickPaymentProvider(
        ILogger<ClickPaymentProvider> logger,
        IOptionsMonitor<ClickPaymentProviderOptions> options,
        HttpClient httpClient,
        IPaymentProviderEventProcessor paymentProcessor)
        : base(options, paymentProcessor, logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        _options = options;
    }

    /// <summary>
    /// The work is synchronous and wrapped in a completed task; the status is always Success
    /// because building the URL has no failure branch here.
    /// </summary>
    public override Task<PaymentProviderRequestCreateResult> CreateAsync(PaymentProviderRequestCreateParameters parameters, CancellationToken cToken)
    {
        var model = CreatePayment(parameters);

        var result = new PaymentProviderRequestCreateResult
        {
            PaymentUrl = model.RedirectUrl,
            QrImage = model.QrCodeImage,
            StatusCode = PaymentProviderRequestCreateStatusCode.Success
        };

        return Task.FromResult(result);
    }

    public override async Task<IActionResult> HandleCallbackAsync(HttpContext context)
    {
        var form = await context.Request.ReadFormAsync();

        // Each form field becomes one string; a key sent more than once becomes its values joined
        // with commas by StringValues.ToString.
        var data = form.ToDictionary(pair => pair.Key, pair => pair.Value.ToString());
        // Runs before any parsing, so a callback flagged with an error produces an exception
        // instead of a Click response body.
        ValidateResponseError(in data);

        // The numeric action selects the handler and is also handed on, because it is one of the
        // signed fields.
        var action = GetAction(in data).Unwrap();

        // Unknown action values throw NotSupportedException rather than returning a Click error
        // code.
        return action switch
        {
            (int)ClickPaymentAction.Prepare => new OkObjectResult(
                await CreatePrepareCallback((int)ClickPaymentAction.Prepare, data, context.RequestAborted)
            ),
            (int)ClickPaymentAction.Complete => new OkObjectResult(
                await CreateCompleteCallback((int)ClickPaymentAction.Complete, data, context.RequestAborted)
            ),
            _ => throw new NotSupportedException($"Action '{action}' is not supported.")
        };
    }

    /// <summary>
    /// Parameters are appended in a fixed order; merchant_user_id and return_url are added only
    /// when non-blank, and values are appended as they are.
    /// </summary>
    private GizmoToClickPayment CreatePayment(PaymentProviderRequestCreateParameters parameters)
    {
        // https://docs.click.uz/click-button/

        StringBuilder builder = new();

        builder.Append("https://my.click.uz/services/pay");

        builder.Append("?service_id=");
        builder.Append(_options.CurrentValue.ServiceId);

        builder.Append("&merchant_id=");
        builder.Append(_options.CurrentValue.MerchantId);


        if (!string.IsNullOrWhiteSpace(_options.CurrentValue.MerchantUserId))
        {
            builder.Append("&merchant_user_id=");
            builder.Append(_options.CurrentValue.MerchantUserId);
        }


        builder.Append("&amount=");
        // Two decimals with a dot regardless of server culture: 1500 becomes "1500.00" and 12.5
        // becomes "12.50".
        builder.Append(parameters.Amount.ToString("F2", CultureInfo.InvariantCulture));


        builder.Append("&transaction_param=");
        // The payment intent Guid in its default dashed form; callbacks are handled by parsing
        // merchant_trans_id as a Guid and using it as the PaymentIntent.
        builder.Append(parameters.PaymentIntent.ToString());


        if (!string.IsNullOrWhiteSpace(parameters.SuccessUrl))
        {
            builder.Append("&return_url=");
            builder.Append(parameters.SuccessUrl);
        }

        var url = builder.ToString();

        // The QR image encodes exactly the same URL that is returned for redirection.
        return new GizmoToClickPayment
        {
            RedirectUrl = url,
            QrCodeImage = parameters.GenerateUrlQRCode ? QrGenerator.GetBase64QrImage(url) : null
        };
    }


    /// <summary>
    /// Fields are checked one at a time and the first failure returns an error response, so later
    /// fields are never read; the signature is checked next, and only a signed request reaches
    /// ValidatePaymentAsync.
    /// </summary>
    private async Task<ClickPaymentPrepareResponse> CreatePrepareCallback(
        int action,
        Dictionary<string, string> query,
        CancellationToken cToken)
    {
        var amount = GetAmount(in query);
        if (amount.Error is not null)
        {
            return ClickError<ClickPaymentPrepareResponse>(amount.Error);
        }

        var clickTransId = GetClickTransId(in query);
        if (clickTransId.Error is not null)
        {
            return ClickError<ClickPaymentPrepareResponse>(clickTransId.Error);
        }

        var serviceId = GetServiceId(in query);
        if (serviceId.Error is not null)
        {
            return ClickError<ClickPaymentPrepareResponse>(serviceId.Error);
        }

        var merchantTransId = GetMerchantTransId(in query);
        if (merchantTransId.Error is not null)
        {
            return ClickError<ClickPaymentPrepareResponse>(merchantTransId.Error);
        }

        var signTime = GetSignTime(in query);
        if (signTime.Error is not null)
        {
            return ClickError<ClickPaymentPrepareResponse>(signTime.Error);
        }

        var signString = GetSignString(in query);
        if (signString.Error is not null)
        {
            return ClickError<ClickPaymentPrepareResponse>(signString.Error);
        }

        // Order matters because the values are concatenated without separators before hashing; the
        // prepare signature has no merchant_prepare_id. Decimal keeps the scale it was parsed
        // with, so "1000.00" prints back as "1000.00".
        var values = new[]
        {
            clickTransId.Value.ToString(),
            serviceId.Value.ToString(),
             _options.CurrentValue.SecretKey,
            merchantTransId.Value.ToString(),
            amount.Value.ToString(CultureInfo.InvariantCulture),
            action.ToString(),
            signTime.Value.ToString(DateFormat),
        };

        // The signature is verified before the payment processor is called, so an unsigned request
        // never triggers payment lookups.
        var validateSign = ValidateSignString(in values, signString.Value);
        if (validateSign.Error is not null)
        {
            return ClickError<ClickPaymentPrepareResponse>(validateSign.Error);
        }

        var validationResult = await PaymentProcessor.ValidatePaymentAsync(merchantTransId.Value, cToken);

        // Any processor state not listed here falls through to RequestError.
        var result = validationResult.State switch
        {
            PaymentValidationResultState.InvalidPayment => ClickResultCode.TransactionNotFound,
            PaymentValidationResultState.PaymentError => ClickResultCode.TransactionAlreadyCancelled,
            PaymentValidationResultState.AlreadyProcessed => ClickResultCode.TransactionAlreadyConfirmed,
            PaymentValidationResultState.ValidPayment => ClickResultCode.Success,
            _ => ClickResultCode.RequestError
        };

        string? errorNote = validationResult.Message;

        // The amount check runs only for an otherwise valid payment; decimal equality ignores
        // scale, so 1000.00 matches 1000.
        if (result is ClickResultCode.Success)
        {
            if (validationResult.Amount is null)
            {
                result = ClickResultCode.InvalidPaymentAmount;
                // The note is appended to the processor's message; when that message is null the
                // result is just this text with a leading space.
                errorNote += " Amount is required to be set in the Gizmo system.";
            }
            else if (amount.Value != validationResult.Amount)
            {
                result = ClickResultCode.InvalidPaymentAmount;
                errorNote += " Amount is invalid.";
            }
        }

        // A fresh random 64-bit prepare id is generated for each response; ErrorNote falls back to
        // "none" when neither the processor nor the amount check supplied text.
        return new ClickPaymentPrepareResponse()
        {
            ClickTransId = clickTransId.Value,
            MerchantTransId = merchantTransId.Value.ToString(),
            MerchantPrepareId = Random.Shared.NextInt64(),
            Error = result,
            ErrorNote = errorNote ?? "none"
        };
    }

    /// <summary>
    /// Same parse, sign and respond pattern as prepare, but it also requires merchant_prepare_id
    /// and accepts an optional merchant_confirm_id, and on a valid signature it records a Completed
    /// payment event instead of only validating.
    /// </summary>
    private async Task<ClickPaymentCompleteResponse> CreateCompleteCallback(
        int action,
        Dictionary<string, string> query,
        CancellationToken cToken)
    {
        var clickTransId = GetClickTransId(in query);

        if (clickTransId.Error is not null)
        {
            return ClickError<ClickPaymentCompleteResponse>(clickTransId.Error);
        }

        var amount = GetAmount(in query);
        if (amount.Error is not null)
        {
            return ClickError<ClickPaymentCompleteResponse>(amount.Error);
        }

        var signTime = GetSignTime(in query);
        if (signTime.Error is not null)
        {
            return ClickError<ClickPaymentCompleteResponse>(signTime.Error);
        }

        var merchantTransId = GetMerchantTransId(in query);
        if (merchantTransId.Error is not null)
        {
            return ClickError<ClickPaymentCompleteResponse>(merchantTransId.Error);
        }

        var merchantPrepareId = GetMerchantPrepareId(in query);
        if (merchantPrepareId.Error is not null)
        {
            return ClickError<ClickPaymentCompleteResponse>(merchantPrepareId.Error);
        }

        var merchantConfirmId = GetMerchantConfirmId(in query);
        if (merchantConfirmId.Error is not null)
        {
            return ClickError<ClickPaymentCompleteResponse>(merchantConfirmId.Error);
        }

        var serviceId = GetServiceId(in query);
        if (serviceId.Error is not null)
        {
            return ClickError<ClickPaymentCompleteResponse>(serviceId.Error);
        }

        var signString = GetSignString(in query);
        if (signString.Error is not null)
        {
            return ClickError<ClickPaymentCompleteResponse>(signString.Error);
        }

        // Differs from the prepare list only by merchant_prepare_id, inserted after
        // merchant_trans_id as the formula in ValidateSignString shows.
        var values = new[]
        {
            clickTransId.Value.ToString(),
            serviceId.Value.ToString(),
            _options.CurrentValue.SecretKey,
            merchantTransId.Value.ToString(),
            merchantPrepareId.Value.ToString(),
            amount.Value.ToString(CultureInfo.InvariantCulture),
            action.ToString(),
            signTime.Value.ToString(DateFormat),
        };

        var validateSign = ValidateSignString(in values, signString.Value);
        if (validateSign.Error is not null)
        {
            return ClickError<ClickPaymentCompleteResponse>(validateSign.Error);
        }

        // TransactionTime is the parsed sign_time; with DateTimeStyles.None its Kind is
        // Unspecified, so no time-zone conversion happens.
        var paymentEvent = new PaymentEvent
        {
            Type = PaymentEventType.Completed,
            Provider = ProviderGuids.ClickGuid,
            Amount = amount.Value,
            PaymentIntent = merchantTransId.Value,
            TransactionId = clickTransId.Value.ToString(),
            TransactionTime = signTime.Value,
        };

        // Processor outcomes not listed map to UserDataUpdateError.
        var result = await PaymentEventProcessAsync(paymentEvent, cToken) switch
        {
            PaymentEventProcessResult.PaymentNotFound => ClickResultCode.TransactionNotFound,
            PaymentEventProcessResult.PaymentAlreadyCompleted => ClickResultCode.TransactionAlreadyConfirmed,
            PaymentEventProcessResult.Success => ClickResultCode.Success,
            PaymentEventProcessResult.PaymentAmountInvalid => ClickResultCode.InvalidPaymentAmount,
            _ => ClickResultCode.UserDataUpdateError
        };

        // MerchantConfirmId echoes the received value, or null when the field was absent.
        return new ClickPaymentCompleteResponse()
        {
            ClickTransId = clickTransId.Value,
            MerchantTransId = merchantTransId.Value.ToString(),
            MerchantConfirmId = merchantConfirmId.Value,
            Error = result
        };
    }

    /// <summary>
    /// Like the other getters, it separates a missing field from an unparsable one with different
    /// messages, both as RequestError, and relies on implicit conversions from a value or an Error
    /// to Result.
    /// </summary>
    private static Result<long> GetClickTransId(in Dictionary<string, string> query)
    {
        if (!query.TryGetValue("click_trans_id", out var text))
        {
            return new Error(ClickResultCode.RequestError, "'click_trans_id' parameter is missing.");
        }
        if (!long.TryParse(text, out var value))
        {
            return new Error(ClickResultCode.RequestError, "'click_trans_id' parameter is invalid.");
        }

        return value;
    }

    private static Result<int> GetServiceId(in Dictionary<string, string> query)
    {
        if (!query.TryGetValue("service_id", out var text))
        {
            return new Error(ClickResultCode.RequestError, "'service_id' parameter is missing.");
        }
        if (!int.TryParse(text, out var value))
        {
            return new Error(ClickResultCode.RequestError, "'service_id' parameter is invalid.");
        }

        return value;
    }

    private static Result<Guid> GetMerchantTransId(in Dictionary<string, string> query)
    {
        if (!query.TryGetValue("merchant_trans_id", out var text))
        {
            return new Error(ClickResultCode.RequestError, "'merchant_trans_id' parameter is missing.");
        }
        if (!Guid.TryParse(text, out var value))
        {
            return new Error(ClickResultCode.RequestError, "'merchant_trans_id' parameter is invalid.");
        }

        return value;
    }

    private static Result<long> GetMerchantPrepareId(in Dictionary<string, string> query)
    {
        if (!query.TryGetValue("merchant_prepare_id", out var text))
        {
            return new Error(ClickResultCode.RequestError, "'merchant_prepare_id' parameter is missing.");
        }
        if (!long.TryParse(text, out var value))
        {
            return new Error(ClickResultCode.RequestError, "'merchant_prepare_id' parameter is invalid.");
        }

        return value;
    }

    /// <summary>
    /// The only optional field: absence is a success holding null, while present but non-numeric
    /// text is still an error.
    /// </summary>
    private static Result<long?> GetMerchantConfirmId(in Dictionary<string, string> query)
    {
        if (!query.TryGetValue("merchant_confirm_id", out var text))
        {
            return Result<long?>.FromValue(value: null);
        }
        if (!long.TryParse(text, out var value))
        {
            return new Error(ClickResultCode.RequestError, "'merchant_confirm_id' parameter is invalid.");
        }

        return value;
    }

    private static Result<decimal> GetAmount(in Dictionary<string, string> query)
    {
        if (!query.TryGetValue("amount", out var text))
        {
            return new Error(ClickResultCode.RequestError, "'amount' parameter is missing.");
        }
        // NumberStyles.Any with invariant culture accepts a dot decimal separator, signs,
        // surrounding whitespace, comma group separators and a currency symbol.
        if (!decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
        {
            return new Error(ClickResultCode.RequestError, "'amount' parameter is invalid.");
        }

        return value;
    }

    private static Result<int> GetAction(in Dictionary<string, string> query)
    {
        if (!query.TryGetValue("action", out var text))
        {
            return new Error(ClickResultCode.RequestError, "'action' parameter is missing.");
        }
        if (!int.TryParse(text, out var value))
        {
            return new Error(ClickResultCode.RequestError, "'action' parameter is invalid.");
        }

        return value;
    }

    private static void ValidateResponseError(in Dictionary<string, string> query)
    {
        // An absent, non-numeric or zero error field passes; "-5" throws, and a missing error_note
        // becomes empty text in the message.
        if (query.TryGetValue("error", out var errorString) && int.TryParse(errorString, out var error) && error != 0)
        {
            query.TryGetValue("error_note", out var errorNote);
            throw new InvalidOperationException("Click response has an error: " + errorString + ". Error note: " + errorNote);
        }
    }

    private static Result<DateTime> GetSignTime(in Dictionary<string, string> query)
    {
        if (!query.TryGetValue("sign_time", out var text))
        {
            return new Error(ClickResultCode.RequestError, "'sign_time' parameter is missing.");
        }
        // The text must match the format exactly, so a value with a 'T' separator or without
        // seconds is rejected.
        if (!DateTime.TryParseExact(text, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value))
        {
            return new Error(ClickResultCode.RequestError, "'sign_time' parameter is invalid.");
        }

        return value;
    }

    /// <summary>
    /// No format check: any present text is returned and only the hash comparison judges it.
    /// </summary>
    private static Result<string> GetSignString(in Dictionary<string, string> query)
    {
        if (!query.TryGetValue("sign_string", out var text))
        {
            return new Error(ClickResultCode.RequestError, "'sign_string' parameter is missing.");
        }

        return text;
    }

    /// <summary>
    /// Concatenates the values with no separators, hashes the UTF-8 bytes with MD5 and writes the
    /// 16 hash bytes as 32 uppercase hex characters; the comparison ignores case, so a lowercase
    /// hex signature still matches.
    /// </summary>
    private static Result<bool> ValidateSignString(in string[] values, string providedSignString)
    {
        // sign_string = md5(click_trans_id + service_id + SECRET_KEY +
        //            + merchant_trans_id + [merchant_prepare_id] + amount + action + sign_time)

        StringBuilder builder = new();

        foreach (var value in values)
        {
            builder.Append(value);
        }

        using var md5Hasher = MD5.Create();
        var dataBytes = Encoding.UTF8.GetBytes(builder.ToString());
        var hashBytes = md5Hasher.ComputeHash(dataBytes);

        builder.Clear();

        for (int i = 0; i < hashBytes.Length; i++)
        {
            builder.Append(hashBytes[i].ToString("X2"));
        }

        string providedHashString = builder.ToString();
        bool isValid = string.Equals(providedHashString, providedSignString, StringComparison.OrdinalIgnoreCase);

        return isValid ? true : new Error(ClickResultCode.SignatureError, "Failed signature validation. Sign string is invalid.");
    }

    /// <summary>
    /// Builds any response type with only the error code and note set, leaving other fields at
    /// their defaults, and logs the error first.
    /// </summary>
    private T ClickError<T>(Error error) where T : ClickPaymentResponse, new()
    {
        _logger.LogError("Click error: {0}. {1}", error.Code, error.Message);

        var response = new T()
        {
            Error = error.Code,
            ErrorNote = error.Message
        };

        return response;
    }
}
