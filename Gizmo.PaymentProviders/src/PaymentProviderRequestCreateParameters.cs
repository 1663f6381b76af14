using System.Collections.Generic;

namespace Gizmo.PaymentProviders;

/// <summary>
/// Input for one payment creation request; which fields matter depends on the provider.
/// </summary>
public sealed class PaymentProviderRequestCreateParameters
{
    private readonly Dictionary<string, string> _metaData = new Dictionary<string, string>();

    /// <summary>
    /// Settable after construction, unlike the other fields, and defaults to EUR.
    /// </summary>
    public string Currency
    {
        get;
        set;
    } = "EUR";

    /// <summary>
    /// Used when the caller gives no description.
    /// </summary>
    public string Description
    {
        get;
        init;
    } = "Unspecified";

    public Guid PaymentIntent
    {
        get;
        init;
    }

    public decimal Amount// Сумма заказа
    {
        get;
        init;
    }

    public string? CancelUrl
    {
        get;
        init;
    }

    public string? SuccessUrl
    {
        get;
        init;
    }

    /// <summary>
    /// Отправлять или не отправлять ссылку на пользователя оплату
    /// </summary>
    public bool GenerateUrlQRCode
    {
        // On by default.
        get;
        init;
    } = true;


    public string? CustomerEmail { get; init; }

    /// <summary>
    /// Любые данные, возвращаемые в PaymentProviderRequestCreateResult, могут быть отображены разными способами в зависимости от провайдера.
    /// Позаботьтесь о том, чтобы ключи имели описывающие значения на языке пользователя.
    /// </summary>
    public Dictionary<string, string> MetaData => _metaData;

    public long? CustomerId { get; init; }


    /// <summary>
    /// Признак, что продается услуга
    /// </summary>
    public bool IsService { get; init; }


    /// <summary>
    /// The tax, VAT and advance-payment fields are optional; null means none was given.
    /// </summary>
    public TaxSystems? TaxSystem
    {
        get;
        init;
    }


    public VatRates? VatRate
    {
        get;
        init;
    }

    public AdvancePaymentTypes? AdvancePaymentType
    { 
        get;
        init;
    }

    public string? BusinessVATNumber
    {
        get; 
        init;
    }

    public string? BusinessWebSite
    {
        get;
        init;
    }

    public bool OnlineReceipt
    {
        get;
        init;
    }
}
