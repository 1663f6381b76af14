using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace Gizmo.SmsProviders;

/// <summary>
/// The options for <see cref="CustomSmsProvider"/>.
/// </summary>
[OptionsConfigurationSection("Custom")]
[StoreOptionsGroup("SMS_PROVIDER_CUSTOM")]
public class CustomSmsProviderOptions : SmsProviderOptionsBase
{
    /// <summary>
    /// The HTTP/HTTPS request method.
    /// </summary>
    [Name("HTTP request method", "CUSTOM_OPTION_NAME_REQUEST_METHOD")]
    [ExtendedDescription("Specifies preferred HTTP request method for sending requests", "CUSTOM_OPTION_DESCRIPTION_REQUEST_METHOD")]
    [StoreOptionKey("REQUEST_METHOD"), StoreOptionsAllowedValues(HttpRequestMethod.Post), StoreOptionsAllowedValues(HttpRequestMethod.Get)]
    public HttpRequestMethod RequestMethod { get; init; }

    /// <summary>
    /// The request URL.
    /// </summary>
    [Name("HTTP request URL", "CUSTOM_OPTION_NAME_REQUEST_URL")]
    [ExtendedDescription("Specifies HTTP request URL", "CUSTOM_OPTION_DESCRIPTION_REQUEST_URL")]
    [StoreOptionKey("REQUEST_URL"), Required]
    public string RequestUrl { get; init; } = string.Empty;

    /// <inheritdoc/>
    [StoreOptionsAllowedValues(SMSProviderDeliveryMethod.SMS)]
    public override SMSProviderDeliveryMethod DeliveryMethod { get => base.DeliveryMethod; init => base.DeliveryMethod = value; }
}
