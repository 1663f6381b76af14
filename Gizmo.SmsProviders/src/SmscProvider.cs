using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Gizmo.SmsProviders;

/// <summary>
/// SMSC.RU sms provider.
/// </summary>
[Name("SMSC.RU", "SMSC_SMS_PROVIDER_NAME")]
[ExtendedDescription("SMSC.RU provider", "SMSC_SMS_PROVIDER_DESCRIPTION")]
[StoreOptionsType(typeof(SmscProviderOptions))]
[Guid("3b1c1a9e-6f0e-4f43-9b57-2d2f0e7d9c31")]
public sealed class SmscProvider : SmsProviderBase<SmscProviderOptions>
{
    /// <summary>
    /// Initializes new instance of <see cref="SmscProvider"/>.
    /// </summary>
    public SmscProvider(IOptionsMonitor<SmscProviderOptions> options, HttpClient httpClient, IServiceProvider serviceProvider, ILogger<SmscProvider> logger)
        : base(options, httpClient, serviceProvider, logger)
    {
    }

    /// <inheritdoc/>
    protected override async Task<SMSResult> SendSmsAsyncInternal(string from, string to, string message, CancellationToken cancellationToken = default)
    {
        // A sender is added only for SMS; flash calls go out without one.
        var fields = CreateFields(to, message);
        fields.Add("sender", from);
        _ = await SendAsync(fields, cancellationToken);
        return new SMSResult();
    }

    /// <inheritdoc/>
    protected override async Task<FlashCallResult> FlashCallAsyncInternal(string to, CancellationToken cancellationToken = default)
    {
        // The gateway makes up the code ("code" as text) and returns it.
        var fields = CreateFields(to, "code");
        // The call flag makes the request a flash call rather than a text.
        fields.Add("call", "1");
        var response = await SendAsync(fields, cancellationToken);
        // Null when the reply has no "code" field.
        return new FlashCallResult(response.Code);
    }

    /// <summary>
    /// Login and password travel in the form body of every request. fmt=3 asks for the JSON reply
    /// that SendResponse parses.
    /// </summary>
    private Dictionary<string, string> CreateFields(string to, string message) => new()
    {
        { "login", Options.Login },
        { "psw", Options.Password },
        { "phones", to },
        { "mes", message },
        { "charset", "utf-8" },
        { "fmt", "3" },
    };

    private async Task<SendResponse> SendAsync(Dictionary<string, string> fields, CancellationToken cancellationToken)
    {
        using var request = new FormUrlEncodedContent(fields);
        // The base address is the full send URL.
        using var response = await HttpClient.PostAsync(HttpClient.BaseAddress, request, cancellationToken);
        // The reply is parsed as SendResponse for both SMS and flash calls; SMS callers ignore it.
        return await GetResponseWithException<SendResponse>(response, cancellationToken);
    }

    /// <summary>
    /// Reply of the send request (fmt=3, JSON).
    /// </summary>
    private sealed class SendResponse : IAPIResponseError
    {
        [JsonPropertyName("id")]
        public long? Id { get; init; }

        [JsonPropertyName("code")]
        public string Code { get; init; }

        [JsonPropertyName("error")]
        public string ErrorMessage { get; init; }

        [JsonPropertyName("error_code")]
        public int? ErrorCode { get; init; }

        /// <summary>
        /// Only error_code decides failure. An "error" text that comes without a code does not
        /// count as an error.
        /// </summary>
        public bool IsError => ErrorCode.HasValue;
    }
}
