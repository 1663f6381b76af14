/*
 * Declares the settings for the Click payment provider, bound from the "Click" configuration
 * section and grouped as store options. Each of the four string settings carries a display name
 * and description with localization keys, a length check and a store key. Every one must hold at
 * least one character.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace Gizmo.PaymentProviders;

/// <summary>
/// Sealed and settable, so the binder can write each value after construction, unlike the init-only
/// options of the other providers.
/// </summary>
[OptionsConfigurationSection("Click")]
[StoreOptionsGroup("PAYMENT_PROVIDER_CLICK")]
public sealed class ClickPaymentProviderOptions : IStoreOptions
{
    /// <summary>
    /// Идентификатор продавца
    /// </summary>
    [Name("Merchant user Id", "CLICK_OPTION_NAME_MERCHANT_USER_ID")]
    [ExtendedDescription("Specifies merchant user Id", "CLICK_OPTION_DESCRIPTION_MERCHANT_USER_ID")]
    [StringLength(255, MinimumLength = 1)]
    [StoreOptionKey("MERCHANT_USER_ID")]
    public string MerchantUserId { get; set; } = default!;

    /// <summary>
    /// Идентификатор услуги.
    /// </summary>
    [Name("Service Id", "CLICK_OPTION_NAME_SERVICE_ID")]
    [ExtendedDescription("Specifies service ID", "CLICK_OPTION_DESCRIPTION_SERVICE_ID")]
    [StringLength(64, MinimumLength = 1)]
    [StoreOptionKey("SERVICE_ID")]
    public string ServiceId { get; set; } = string.Empty;

    /// <summary>
    /// Секретный ключ сервиса
    /// </summary>
    [Name("Secret Key", "CLICK_OPTION_NAME_SECRET_KEY")]
    [ExtendedDescription("Specifies secret key", "CLICK_OPTION_DESCRIPTION_SECRET_KEY")]
    [StringLength(255, MinimumLength = 1)]
    [StoreOptionKey("SECRET_KEY")]
    public string SecretKey { get; set; } = string.Empty;

    /// <summary>
    /// Stored under its own MERCHANT_ID key, separate from MerchantUserId. It allows up to 255
    /// characters, while ServiceId is capped at 64.
    /// </summary>
    [Name("Merchant Id", "CLICK_OPTION_NAME_MERCHANT_ID")]
    [ExtendedDescription("Specifies merchant Id", "CLICK_OPTION_DESCRIPTION_MERCHANT_ID")]
    [StringLength(255, MinimumLength = 1)]
    [StoreOptionKey("MERCHANT_ID")]
    public string MerchantId { get; set; } = string.Empty;
}
