using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Gizmo.SmsProviders;

/// <summary>
/// Red sms ru sms provider class
/// </summary>
[Name("Red SMS RU", "RED_SMS_PROVIDER_NAME")]
[ExtendedDescription("Red SMS RU provider", "RED_SMS_PROVIDER_DESCRIPTION")]
[StoreOptionsType(typeof(RedSmsProviderOptions))]
[Guid("f01c0571-26a7-4c97-8cf1-f939043e29fa")]
public sealed class RedSmsProvider : SmsProviderBase<RedSmsProviderOptions>
{
    /// <summary>
    /// Initializes new instance of <see cref="RedSmsProvider"/>.
    /// </summary>
    public RedSmsProvider(IOptionsMonitor<RedSmsProviderOptions> options, HttpClient httpClient, IServiceProvider serviceProvider, ILogger<RedSmsProvider> logger)
        : base(options, httpClient, serviceProvider, logger)
    {
    }

    /// <summary>
    /// Sends flash code asynchronously.
    /// </summary>
    /// <param name="to">Recipient.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The result of flashcall.</returns>
    protected override async Task<FlashCallResult> FlashCallAsyncInternal(string to, CancellationToken cancellationToken = default)
    {
        // A fresh ts/secret pair is made for every request.
        var secret = CreateSecret();
        // The digits generated here are both sent as the call text and returned to the caller.
        var flashCode = CreateFlashCode().ToString();
        // The gateway takes form-encoded fields, and route "fcall" selects a flash call.
        using var request = new FormUrlEncodedContent(new Dictionary<string, string>()
        {
            { "route", "fcall" },
            { "login", Options.Login },
            { "ts", secret.ts },
            { "secret", secret.secret },
            { "to", to },
            { "text", flashCode },
            { "partner_id", "24304" },
        });
        // "message" is resolved against the base address ending in "api/".
        using var response = await HttpClient.PostAsync("message", request, cancellationToken);
        // This throws SMSProviderException when the gateway returns success=false.
        _ = await GetResponseWithException<FlashCallResponse>(response, cancellationToken);
        // The code is returned so the caller can check what the recipient enters against it.
        return new FlashCallResult(flashCode);
    }

    /// <summary>
    /// Sends SMS asynchronously.
    /// </summary>
    /// <param name="from">Sender number.</param>
    /// <param name="to">Recipient.</param>
    /// <param name="message">Message text.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The result of the sms.</returns>
    protected override async Task<SMSResult> SendSmsAsyncInternal(string from, string to, string message, CancellationToken cancellationToken = default)
    {
        // Each SMS request is signed with a new ts/secret pair.
        var secret = CreateSecret();
        using var request = new FormUrlEncodedContent(new Dictionary<string, string>()
        {
            { "route", "sms" },
            { "login", Options.Login },
            { "ts", secret.ts },
            { "secret", secret.secret },
            { "from", from },
            { "to", to },
            { "text", message },
            { "partner_id", "24304" },
        });
        using var response = await HttpClient.PostAsync("message", request, cancellationToken);
        // The parsed body is only used for its error check.
        _ = await GetResponseWithException<SMSResponse>(response, cancellationToken);
        return new SMSResult();
    }

    /// <summary>
    /// Creates secret.
    /// </summary>
    /// <returns>The secret.</returns>
    private (string ts, string secret) CreateSecret()
    {
        // The secret is an uppercase hex MD5, 32 characters long, of the ts value followed by the
        // API key.
        using var md5 = MD5.Create();
        // A new GUID string serves as the ts value, so no two requests share a secret.
        var ts = Guid.NewGuid().ToString();
        var secretRaw = $"{ts}{Options.ApiKey}";
        var secretRawBytes = System.Text.Encoding.ASCII.GetBytes(secretRaw);
        var secretMD5 = md5.ComputeHash(secretRawBytes);
        return (ts, Convert.ToHexString(secretMD5));
    }

    /// <summary>
    /// Creates random flash code in accordance to options flash code lenght.
    /// </summary>
    private int CreateFlashCode()
    {
        // The upper bound is exclusive, so Four gives 1000 to 9998. Any other setting gives six
        // digits, 100000 to 999998.
        return Options.FlashCodeLength != FlashCodeLength.Four ? RandomNumberGenerator.GetInt32(100000, 999999) : RandomNumberGenerator.GetInt32(1000, 9999);
    }

    /// <summary>
    /// Represents result of basic api request.
    /// </summary>
    private abstract class BaseResponse : IAPIResponseError
    {
        /// <summary>
        /// The gateway's JSON fields "success" and "error_message" bind through this constructor,
        /// since the properties have no setters.
        /// </summary>
        [JsonConstructor]
        public BaseResponse(bool isSuccess, string errorMessage)
        {
            IsSuccess = isSuccess;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Gets is successful request.
        /// </summary>
        [JsonPropertyName("success")]
        public bool IsSuccess { get; }

        /// <summary>
        /// Gets error message in case if <see cref="IsError"/> is true.
        /// </summary>
        [JsonPropertyName("error_message")]
        public string ErrorMessage { get; }

        /// <inheritdoc/>
        public bool IsError => !IsSuccess;

        /// <inheritdoc/>
        public int? ErrorCode => null;
    }

    /// <summary>
    /// Represents result of Red SMS RU sms request.
    /// </summary>
    private sealed class SMSResponse : BaseResponse
    {
        [JsonConstructor]
        public SMSResponse(bool isSuccess, string errorMessage) : base(isSuccess, errorMessage)
        {
        }
    }

    /// <summary>
    /// Represents result of Red SMS RU flash call request.
    /// </summary>
    private sealed class FlashCallResponse : BaseResponse
    {
        [JsonConstructor]
        public FlashCallResponse(bool isSuccess, string errorMessage) : base(isSuccess, errorMessage)
        {
        }
    }
}
