/*
 * Sends an SMS by filling the sender, recipient and message into a configured URL template and
 * issuing one GET or POST to it. The options are read once per send, so changes to them apply to
 * the next message. A non-success HTTP status surfaces as an exception from the send; otherwise an
 * empty result is returned.
 */
using System.ComponentModel.DataAnnotations;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Gizmo.SmsProviders;

/// <summary>
/// The custom http/https based sms provider.
/// </summary>
[Name("Custom", "CUSTOM_SMS_PROVIDER_NAME")]
[ExtendedDescription("Custom HTTP request SMS provider", "CUSTOM_SMS_PROVIDER_DESCRIPTION")]
[StoreOptionsType(typeof(CustomSmsProviderOptions))]
[Guid("619929b0-a921-4a84-96a7-11667cbd9f26")]
public sealed class CustomSmsProvider : SmsProviderBase<CustomSmsProviderOptions>
{
    /// <summary>
    /// Initializes new instance of <see cref="CustomSmsProvider"/>.
    /// </summary>
    public CustomSmsProvider(IOptionsMonitor<CustomSmsProviderOptions> options, HttpClient httpClient, IServiceProvider serviceProvider, ILogger<CustomSmsProvider> logger)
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
        // A null URL becomes empty here so that the check below rejects it like a blank one.
        var apiUrl = Options.RequestUrl ?? string.Empty;
        if (string.IsNullOrWhiteSpace(apiUrl))
        {
            throw new ArgumentNullException(nameof(apiUrl));
        }
        if (string.IsNullOrWhiteSpace(from))
        {
            throw new ArgumentNullException(nameof(from));
        }
        if (string.IsNullOrWhiteSpace(to))
        {
            throw new ArgumentNullException(nameof(to));
        }
        if (string.IsNullOrWhiteSpace(nameof(message)))
        {
            throw new ArgumentNullException(nameof(message));
        }
        // Placeholders are replaced with URL-encoded values. A template without a placeholder leaves the
        // URL unchanged for that value.
        apiUrl = apiUrl.Replace("{MESSAGE}", Uri.EscapeDataString(message));
        // Escaping turns braces into %7B and %7D, so a substituted value cannot create a new
        // placeholder. For example, "?to={TO}&text={MESSAGE}" with "+100" and "hi there" becomes
        // "?to=%2B100&text=hi%20there".
        apiUrl = apiUrl.Replace("{FROM}", Uri.EscapeDataString(from));
        apiUrl = apiUrl.Replace("{TO}", Uri.EscapeDataString(to));

        (await HttpClient.SendAsync(new HttpRequestMessage(Options.RequestMethod == HttpRequestMethod.Get ? HttpMethod.Get : HttpMethod.Post, apiUrl), cancellationToken)).EnsureSuccessStatusCode();
        // The response body is never read. Reaching this line only means the status code was a
        // success.
        return new SMSResult();
    }
}
