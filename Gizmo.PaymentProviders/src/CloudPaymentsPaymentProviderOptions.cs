using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace Gizmo.PaymentProviders;

/// <summary>
/// PublicId and Password together form the Basic auth header of the CloudPayments HTTP client.
/// </summary>
[OptionsConfigurationSection("CloudPayments")]
[StoreOptionsGroup("PAYMENT_PROVIDER_CLOUD_PAYMENTS")]
public class CloudPaymentsPaymentProviderOptions : IStoreOptions
{
    /// <summary>
    /// Публичный идентификатор (формата pk_xxxxxxxxxxxxxxxxxxxxxxxx)
    /// </summary>
    [Name("Public ID", "CLOUD_PAYMENTS_OPTION_NAME_PUBLIC_ID")]
    [ExtendedDescription("Specifies Public ID", "CLOUD_PAYMENTS_OPTION_DESCRIPTION_PUBLIC_ID")]
    [StoreOptionKey("PUBLIC_ID")]
    [StringLength(255, MinimumLength = 1)]
    public string PublicId
    {
        get;
        init;
    } = string.Empty;

    /// <summary>
    /// API ключ доступа
    /// </summary>
    [Name("Password", "CLOUD_PAYMENTS_OPTION_NAME_PASSWORD")]
    [ExtendedDescription("Specifies API password", "CLOUD_PAYMENTS_OPTION_DESCRIPTION_PASSWORD")]
    [StringLength(255, MinimumLength = 1)]
    [StoreOptionKey("PASSWORD")]
    public string Password
    {
        get;
        init;
    } = string.Empty;

    /// <summary>
    /// Gateway API address, read from configuration only; null means the gateway's public address.
    /// </summary>
    public string? ApiUrl { get; init; }
}
