using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace Gizmo.SmsProviders;

/// <summary>
/// The options for <see cref="SmscProvider"/>.
/// </summary>
[OptionsConfigurationSection("SMSC.RU")]
[StoreOptionsGroup("SMS_PROVIDER_SMSCRU")]
public class SmscProviderOptions : SmsProviderOptionsBase
{
    /// <summary>
    /// Gets login.
    /// </summary>
    [Name("Login", "SMSC_OPTION_NAME_LOGIN")]
    [ExtendedDescription("Specifies login", "SMSC_OPTION_DESCRIPTION_LOGIN")]
    [StringLength(255, MinimumLength = 1)]
    [StoreOptionKey("LOGIN")]
    public string Login { get; set; } = string.Empty;

    /// <summary>
    /// The provider password.
    /// </summary>
    [Name("Password", "SMSC_OPTION_NAME_PASSWORD")]
    [ExtendedDescription("Specifies password", "SMSC_OPTION_DESCRIPTION_PASSWORD")]
    [StringLength(255, MinimumLength = 1)]
    [StoreOptionKey("PASSWORD")]
    public string Password { get; init; } = string.Empty;
}
