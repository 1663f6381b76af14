using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Gizmo.SmsProviders;

/// <summary>
/// SMS Aero sms provider.
/// </summary>
[Name("SMS Aero", "SMS_AERO_SMS_PROVIDER_NAME")]
[ExtendedDescription("SMS Aero provider", "SMS_AERO_SMS_PROVIDER_DESCRIPTION")]
[StoreOptionsType(typeof(SmsAeroProviderOptions))]
[Guid("8f4d2c6b-1a3e-4b7c-9d52-6e0a4f1b8c27")]
public sealed class SmsAeroProvider : SmsProviderBase<SmsAeroProviderOptions>
{
    /// <summary>
    /// Initializes new instance of <see cref="SmsAeroProvider"/>.
    /// </summary>
    public SmsAeroProvider(IOptionsMonitor<SmsAeroProviderOptions> options, HttpClient httpClient, IServiceProvider serviceProvider, ILogger<SmsAeroProvider> logger)
        : base(options, httpClient, serviceProvider, logger)
    {
    }

    /// <inheritdoc/>
    protected override async Task<SMSResult> SendSmsAsyncInternal(string from, string to, string message, CancellationToken cancellationToken = default)
    {
        // The sender is the signature registered with the gateway.
        using var request = new FormUrlEncodedContent(new Dictionary<string, string>()
        {
            { "number", to },
            { "text", message },
            { "sign", Options.Signature },
        });
        // Relative path, resolved against HttpClient.BaseAddress. That address must end in "/" or
        // its last segment is replaced.
        using var response = await HttpClient.PostAsync("sms/send", request, cancellationToken);
        // The parsed reply is discarded; this call is kept only for its error handling.
        _ = await GetResponseWithException<Response>(response, cancellationToken);
        return new SMSResult();
    }

    /// <inheritdoc/>
    protected override async Task<FlashCallResult> FlashCallAsyncInternal(string to, CancellationToken cancellationToken = default)
    {
        // The gateway calls with a number ending in the four digits sent here.
        var flashCode = RandomNumberGenerator.GetInt32(1000, 9999).ToString();
        // GetInt32's upper bound is exclusive, so the code runs from 1000 to 9998. Every code has
        // four digits and none starts with zero.
        using var request = new FormUrlEncodedContent(new Dictionary<string, string>()
        {
            { "phone", to },
            { "code", flashCode },
        });
        using var response = await HttpClient.PostAsync("flashcall/send", request, cancellationToken);
        _ = await GetResponseWithException<Response>(response, cancellationToken);
        // Returns the code generated on this side; nothing is read from the reply.
        return new FlashCallResult(flashCode);
    }

    /// <summary>
    /// Gateway reply.
    /// </summary>
    private sealed class Response : IAPIResponseError
    {
        [JsonPropertyName("success")]
        public bool IsSuccess { get; init; }

        [JsonPropertyName("message")]
        public string ErrorMessage { get; init; }

        /// <summary>
        /// A reply without "success" deserializes it as false and so counts as an error.
        /// </summary>
        public bool IsError => !IsSuccess;

        /// <summary>
        /// This gateway's reply has no numeric error code.
        /// </summary>
        public int? ErrorCode => null;
    }
}
