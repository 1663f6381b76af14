using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace Gizmo.PaymentProviders;

/// <summary>
/// Проверьте в документации текущие требования провайдера о диапазонах, что-бы не было ошибок при заполнении
/// </summary>
[OptionsConfigurationSection("Kaspi")]
[StoreOptionsGroup("PAYMENT_PROVIDER_KASPI")]
public sealed class KaspiPaymentProviderOptions : IStoreOptions
{
    /// <summary>
    /// Идентификатор услуги 
    /// </summary>
    [Name("Service ID", "KASPI_OPTION_NAME_SERVICE_ID")]
    [ExtendedDescription("Specifies service ID", "KASPI_OPTION_DESCRIPTION_SERVICE_ID")]
    [StringLength(64, MinimumLength = 1)]
    [StoreOptionKey("SERVICE_ID")]
    public string ServiceId { get; set; } = string.Empty;

    /// <summary>
    /// Must be at least 3 characters and at most 1024.
    /// </summary>
    [Name("Referer Host", "KASPI_OPTION_NAME_REFERER_HOST")]
    [ExtendedDescription("Referer host for the payment", "KASPI_OPTION_DESCRIPTION_REFERER_HOST")]
    [StringLength(1024, MinimumLength = 3)]
    [StoreOptionKey("REFERER_HOST")]
    public string RefererHost { get; set; } = string.Empty;

    /// <summary>
    /// Gateway API address, read from configuration only; null means the gateway's public address.
    /// </summary>
    public string? ApiUrl { get; init; }
}
