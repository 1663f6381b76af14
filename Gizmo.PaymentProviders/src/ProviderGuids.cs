#nullable enable
using System;

namespace Gizmo.PaymentProviders;

/// <summary>
/// Provider static GUID data
/// </summary>
public sealed class ProviderGuids
{
    /// <summary>
    /// Value of <see cref="CloudPaymentGuid"/>
    /// </summary>
    public const string CloudPayments = "0C3FB82B-D621-4E55-8811-5AEBF7FA40E5";

    /// <summary>
    /// Value of <see cref="StripeGuid"/>
    /// </summary>
    public const string Stripe = "DF8EECE1-12E5-48FB-B782-36A69C886F5D";

    /// <summary>
    /// Value of <see cref="TinkoffGuid"/>
    /// </summary>
    public const string Tinkoff = "44B56C9D-CFE9-43F5-A1A5-4328140FB9F0";

    /// <summary>
    /// Value of <see cref="PaySelectionGuid"/>
    /// </summary>
    public const string PaySelection = "BC6A2FA7-29F6-43F1-85C3-5EAB8463F203";

    /// <summary>
    /// Value of <see cref="OPayGuid"/>
    /// </summary>
    public const string OPay = "4a04cf2f-db76-4030-9422-1ebb3984473c";

    /// <summary>
    /// Value of <see cref="KaspiGuid"/>
    /// </summary>
    public const string Kaspi = "cfcde6e4-4aa5-423c-b7f2-66683f339437";

    /// <summary>
    /// Value of <see cref="ClickGuid"/>
    /// </summary>
    public const string Click = "ba25b768-d945-4977-b9a4-34e86453109d";

    /// <summary>
    /// A <see cref="Guid"/> representation of <see cref="CloudPayments"/>
    /// </summary>
    public static readonly Guid CloudPaymentGuid = new(CloudPayments);

    /// <summary>
    /// A <see cref="Guid"/> representation of <see cref="Stripe"/>
    /// </summary>
    public static readonly Guid StripeGuid = new(Stripe);

    /// <summary>
    /// A <see cref="Guid"/> representation of <see cref="Tinkoff"/>
    /// </summary>
    public static readonly Guid TinkoffGuid = new(Tinkoff);

    /// <summary>
    /// A <see cref="Guid"/> representation of <see cref="PaySelection"/>
    /// </summary>
    public static readonly Guid PaySelectionGuid = new(PaySelection);

    /// <summary>
    /// A <see cref="Guid"/> representation of <see cref="OPay"/>
    /// </summary>
    public static readonly Guid OPayGuid = new(OPay);

    /// <summary>
    /// A <see cref="Guid"/> representation of <see cref="Kaspi"/>
    /// </summary>
    public static readonly Guid KaspiGuid = new(Kaspi);

    /// <summary>
    /// A <see cref="Guid"/> representation of <see cref="Click"/>
    /// </summary>
    public static readonly Guid ClickGuid = new(Click);
}
