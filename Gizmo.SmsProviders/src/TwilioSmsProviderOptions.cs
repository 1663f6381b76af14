using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace Gizmo.SmsProviders;

/// <summary>
/// The options for Twilio provider.
/// </summary>
[OptionsConfigurationSection("TWILIO")]
[StoreOptionsGroup("SMS_PROVIDER_TWILIO")]
public class TwilioSmsProviderOptions : SmsProviderOptionsBase
{
    /// <summary>
    /// The account SID.
    /// </summary>
    [Name("Account SID", "TWILIO_OPTION_NAME_ACCOUNT_SID")]
    [ExtendedDescription("Specifies account SID", "TWILIO_OPTION_DESCRIPTION_ACCOUNT_SID")]
    [StringLength(255, MinimumLength = 1)]
    [StoreOptionKey("ACCOUNT_SID")]
    public string AccountSID { get; init; } = string.Empty;

    /// <summary>
    /// The Auth token.
    /// </summary>
    [Name("Auth token", "TWILIO_OPTION_NAME_AUTH_TOKEN")]
    [ExtendedDescription("Specifies Auth token", "TWILIO_OPTION_DESCRIPTION_AUTH_TOKEN")]
    [StringLength(255, MinimumLength = 1)]
    [StoreOptionKey("AUTH_TOKEN")]
    public string AuthToken { get; init; } = string.Empty;

    /// <summary>
    /// Sender number.
    /// </summary>
    [Name("From", "TWILIO_OPTION_NAME_FROM")]
    [ExtendedDescription("Specifies from", "TWILIO_OPTION_DESCRIPTION_FROM")]
    [StringLength(15, MinimumLength = 1)]
    [StoreOptionKey("FROM")]
    public string From { get; set; } = string.Empty;

    /// <inheritdoc/>
    [StoreOptionsAllowedValues(SMSProviderDeliveryMethod.SMS)]
    public override SMSProviderDeliveryMethod DeliveryMethod { get => base.DeliveryMethod; init => base.DeliveryMethod = value; }
}
