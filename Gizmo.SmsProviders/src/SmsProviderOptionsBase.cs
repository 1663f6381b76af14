using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace Gizmo.SmsProviders;

/// <summary>
/// The base type for the SMS provider options.
/// </summary>
public abstract class SmsProviderOptionsBase : IStoreOptions
{
    /// <summary>
    /// Gets specifies target delivery method.
    /// </summary>
    [Name("Delivery method", "COMMON_OPTION_NAME_DELIVERY_METHOD")]
    [ExtendedDescription("Specifies delivery method", "COMMON_OPTION_DESCRIPTION_DELIVERY_METHOD")]
    [StoreOptionKey("DELIVERY_METHOD"), StoreOptionsAllowedValues(SMSProviderDeliveryMethod.FlashCall), StoreOptionsAllowedValues(SMSProviderDeliveryMethod.SMS)]
    public virtual SMSProviderDeliveryMethod DeliveryMethod { get; init; } = SMSProviderDeliveryMethod.SMS;

    /// <summary>
    /// Gets the gateway address, read from configuration only; null means the gateway's public address.
    /// </summary>
    public string ApiUrl { get; init; }
}
