/*
 * Declares the OPay settings, bound from the "OPay" configuration section and stored as a
 * store-options group. The public key, private key and merchant ID are required strings of 1 to
 * 255 characters. ApiUrl comes only from configuration. Extensions sends PublicKey as the Bearer
 * token and MerchantId as a header on every OPay request.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace Gizmo.PaymentProviders
{
    /// <summary>
    /// Not sealed, unlike the Click and Kaspi options classes.
    /// </summary>
    [OptionsConfigurationSection("OPay")]
    [StoreOptionsGroup("PAYMENT_PROVIDER_OPAY")]
    public class OPayPaymentProviderOptions : IStoreOptions
    {
        /// <summary>
        /// Публичный ключ
        /// </summary>
        [Name("Public Key", "OPAY_OPTION_NAME_PUBLIC_KEY")]
        [ExtendedDescription("Specifies public key", "OPAY_OPTION_DESCRIPTION_PUBLIC_KEY")]
        [StringLength(255, MinimumLength = 1)]
        [StoreOptionKey("PUBLIC_KEY")]
        public string PublicKey
        {
            get;
            // Init-only, so the value is fixed once the options object has been bound.
            init;
        } = string.Empty;

        /// <summary>
        /// Приватный ключ
        /// </summary>
        [Name("Private Key", "OPAY_OPTION_NAME_PRIVATE_KEY")]
        [ExtendedDescription("Specifies private key", "OPAY_OPTION_DESCRIPTION_PRIVATE_KEY")]
        [StringLength(255, MinimumLength = 1)]
        [StoreOptionKey("PRIVATE_KEY")]
        public string PrivateKey
        {
            get;
            init;
        } = string.Empty;

        /// <summary>
        /// Copied unchanged into the MerchantId request header, so an empty value would send an
        /// empty header.
        /// </summary>
        [Name("Merchant Id", "OPAY_OPTION_NAME_MERCHANT_ID")]
        [ExtendedDescription("Specifies merchant Id", "OPAY_OPTION_DESCRIPTION_MERCHANT_ID")]
        [StringLength(255, MinimumLength = 1)]
        [StoreOptionKey("MERCHANT_ID")]
        public string MerchantId { get; init; } = string.Empty;

        /// <summary>
        /// Gateway API address, read from configuration only; null means the gateway's public address.
        /// </summary>
        public string? ApiUrl { get; init; }
    }
}
