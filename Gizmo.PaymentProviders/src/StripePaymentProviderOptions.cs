using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace Gizmo.PaymentProviders;

/// <summary>
/// SecretKey is read each time a Stripe client is built; WebHookSecretKey is kept separately for
/// notification checks.
/// </summary>
[OptionsConfigurationSection("Stripe")]
[StoreOptionsGroup("PAYMENT_PROVIDER_STRIPE")]
public class StripePaymentProviderOptions : IStoreOptions
{
    /// <summary>
    /// Secret key доступа/ Можно брать из файлика appsettings.json, генерируется в личном кабинете Stripe
    /// </summary>
    [Name("Secret key", "STRIPE_OPTION_NAME_SECRET_KEY")]
    [ExtendedDescription("Specifies secret key to be used with stripe api", "STRIPE_OPTION_DESCRIPTION_SECRET_KEY")]
    [StringLength(255, MinimumLength = 1)]
    [StoreOptionKey("SECRET_KEY")]
    public string SecretKey
    {
        get;
        init;
    } = string.Empty;


    /// <summary>
    /// Web hook key доступа/ ключ доступа для сетевых сервисов, получаемых по событию об изменении/ ** Можно брать из файлика appsettings.json, генерируется в личном кабинете Stripe
    /// </summary>
    [StringLength(255, MinimumLength = 1)]
    [Name("Web hook secret key", "STRIPE_OPTION_NAME_WEB_HOOK_SECRET_KEY")]
    [ExtendedDescription("Specifies web hook secret key to be used with payment callbacks", "STRIPE_OPTION_DESCRIPTION_WEB_HOOK_SECRET_KEY")]
    [StoreOptionKey("WEB_HOOK_SECRET_KEY")]
    public string WebHookSecretKey
    {
        // An empty value fails the 1-character minimum when the options are validated.
        get;
        init;
    } = string.Empty;

    /// <summary>
    /// Gateway API address, read from configuration only; null means the gateway's public address.
    /// </summary>
    public string? ApiUrl { get; init; }
}
