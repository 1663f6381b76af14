using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace Gizmo.PaymentProviders;

/// <summary>
/// SiteId is sent as the X-SITE-ID header on every PaySelection request.
/// </summary>
[OptionsConfigurationSection("PaySelection")]
[StoreOptionsGroup("PAYMENT_PROVIDER_PAYSELECTION")]
public class PaySelectionProviderOptions : IStoreOptions
{
    /// <summary>
    /// Идентификатор сайта
    /// </summary>
    [Name("Site ID", "PAYSELECTION_OPTION_NAME_SITE_ID")]
    [ExtendedDescription("Specifies site ID", "PAYSELECTION_OPTION_DESCRIPTION_SITE_ID")]
    [StoreOptionKey("SITE_ID")]
    [StringLength(255, MinimumLength = 1)]
    public string SiteId
    {
        get;
        init;
    } = string.Empty;

    /// <summary>
    /// Secret key доступа
    /// </summary>
    [Name("Secret key", "PAYSELECTION_OPTION_NAME_SECRET_KEY")]
    [ExtendedDescription("Specifies secret key to be used with PaySelection api", "PAYSELECTION_OPTION_DESCRIPTION_SECRET_KEY")]
    [StringLength(255, MinimumLength = 1)]
    [StoreOptionKey("SECRET_KEY")]
    public string SecretKey
    {
        get;
        init;
    } = string.Empty;

    /// <summary>
    /// Gateway API address, read from configuration only; null means the gateway's public address.
    /// </summary>
    public string? ApiUrl { get; init; }
}
