using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace Gizmo.SmsProviders;

/// <summary>
/// The options for <see cref="RedSmsProvider"/>.
/// </summary>
[OptionsConfigurationSection("REDSMS")]
[StoreOptionsGroup("SMS_PROVIDER_REDSMSRU")]
public class RedSmsProviderOptions : SmsProviderOptionsBase
{
    /// <summary>
    /// The user login.
    /// </summary>
    [Name("Login", "RED_SMS_OPTION_NAME_LOGIN")]
    [ExtendedDescription("Login", "RED_SMS_OPTION_DESCRIPTION_LOGIN")]
    [StringLength(255, MinimumLength = 1)]
    [StoreOptionKey("LOGIN")]
    public string Login { get; init; } = string.Empty;

    /// <summary>
    /// The user API key.
    /// </summary>
    [Name("API key", "RED_SMS_OPTION_NAME_API_KEY")]
    [ExtendedDescription("Specifies API key", "RED_SMS_OPTION_DESCRIPTION_API_KEY")]
    [StringLength(255, MinimumLength = 1)]
    [StoreOptionKey("API_KEY")]
    public string ApiKey { get; init; } = string.Empty;

    /// <summary>
    /// Specifies flash-code length
    /// </summary>
    [Name("Flash code length", "RED_SMS_OPTION_NAME_FLASH_CODE_LENGTH")]
    [ExtendedDescription("Specifies flash code length", "RED_SMS_OPTION_DESCRIPTION_FLASH_CODE_LENGTH")]
    [StoreOptionKey("FLASH_CODE_LENGTH"), StoreOptionsAllowedValues(FlashCodeLength.Six), StoreOptionsAllowedValues(FlashCodeLength.Four)]
    public FlashCodeLength FlashCodeLength { get; init; }
}
