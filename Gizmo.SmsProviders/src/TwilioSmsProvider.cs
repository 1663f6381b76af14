using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Gizmo.SmsProviders;

/// <summary>
/// Twilio sms provider.
/// </summary>
[Name("Twilio", "TWILIO_SMS_PROVIDER_NAME")]
[ExtendedDescription("Twilio provider", "TWILIO_SMS_PROVIDER_DESCRIPTION")]
[StoreOptionsType(typeof(TwilioSmsProviderOptions))]
[Guid("c5e7a2d9-4b16-4f8e-a3c0-9d1b6e2f7a48")]
public sealed class TwilioSmsProvider : SmsProviderBase<TwilioSmsProviderOptions>
{
    /// <summary>
    /// Initializes new instance of <see cref="TwilioSmsProvider"/>.
    /// </summary>
    public TwilioSmsProvider(IOptionsMonitor<TwilioSmsProviderOptions> options, HttpClient httpClient, IServiceProvider serviceProvider, ILogger<TwilioSmsProvider> logger)
        : base(options, httpClient, serviceProvider, logger)
    {
    }

    /// <inheritdoc/>
    protected override SMSProviderDeliveryMethod GetSupportedDeliveryMethod() => SMSProviderDeliveryMethod.SMS;

    /// <inheritdoc/>
    protected override SMSProviderDeliveryMethod GetCurrentDeliveryMethod() => SMSProviderDeliveryMethod.SMS;

    /// <inheritdoc/>
    protected override async Task<SMSResult> SendSmsAsyncInternal(string from, string to, string message, CancellationToken cancellationToken = default)
    {
        // The sender must be the account's number from options.
        using var request = new FormUrlEncodedContent(new Dictionary<string, string>()
        {
            { "To", to },
            { "From", Options.From },
            { "Body", message },
        });
        // "Messages.json" is resolved against the account address ending in "/".
        using var response = await HttpClient.PostAsync("Messages.json", request, cancellationToken);
        _ = await GetResponseWithException<Response>(response, cancellationToken);
        return new SMSResult();
    }

    /// <summary>
    /// Gateway reply: a message resource, or an error with code and message.
    /// </summary>
    private sealed class Response : IAPIResponseError
    {
        [JsonPropertyName("sid")]
        public string Sid { get; init; }

        [JsonPropertyName("code")]
        public int? ErrorCode { get; init; }

        [JsonPropertyName("message")]
        public string ErrorMessage { get; init; }

        public bool IsError => ErrorCode.HasValue;
    }
}
