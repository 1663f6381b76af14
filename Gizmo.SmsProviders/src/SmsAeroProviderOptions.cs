using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace Gizmo.SmsProviders;

/// <summary>
/// The options for <see cref="SmsAeroProvider"/>.
/// </summary>
[OptionsConfigurationSection("SMSAERO")]
[StoreOptionsGroup("SMS_PROVIDER_SMSAERO")]
public sealed class SmsAeroProviderOptions : SmsProviderOptionsBase
{
    /// <summary>
    /// Gets login.
    /// </summary>
    [Name("Provider login", "SMS_AERO_OPTION_NAME_LOGIN")]
    [ExtendedDescription("Specifies login", "SMS_AERO_OPTION_DESCRIPTION_LOGIN")]
    [StringLength(255, MinimumLength = 1)]
    [StoreOptionKey("LOGIN")]
    public string Login { get; init; } = string.Empty;

    /// <summary>
    /// Gets API key.
    /// </summary>
    [Name("API key", "SMS_AERO_OPTION_NAME_API_KEY")]
    [ExtendedDescription("Specifies API key", "SMS_AERO_OPTION_DESCRIPTION_API_KEY")]
    [StringLength(255, MinimumLength = 1)]
    [StoreOptionKey("API_KEY")]
    public string ApiKey { get; init; } = string.Empty;

    /// <summary>
    /// Gets signature
    /// </summary>
    [Name("Signature", "SMS_AERO_OPTION_NAME_SIGNATURE")]
    [ExtendedDescription("Specifies signature", "SMS_AERO_OPTION_DESCRIPTION_SIGNATURE")]
    [StringLength(255, MinimumLength = 1)]
    [StoreOptionKey("SIGNATURE")]
    public string Signature { get; init; } = string.Empty;
}
