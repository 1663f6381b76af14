/*
 * Carries one payment notification from a provider: which provider sent it, its type, the payment
 * intent it belongs to, the amount and currency, and optional transaction details.
 */
using System.Collections.Generic;

namespace Gizmo.PaymentProviders;

public sealed class PaymentEvent
{
    public Guid Provider
    {
        get;
        init;
    }

    /// <summary>
    /// Defaults to "EUR" when the creator sets no currency.
    /// </summary>
    public string Currency
    {
        get;
        init;
    } = "EUR";

    public PaymentEventType Type
    {
        get;
        init;
    }

    public Guid PaymentIntent
    {
        get;
        init;
    }

    public decimal Amount
    {
        get;
        init;
    }

    public string? TransactionId
    {
        get;
        init;
    }

    public DateTime? TransactionTime
    {
        get;
        init;
    }

    /// <summary>
    /// Starts as an empty dictionary, so reading MetaData before any assignment returns a usable
    /// collection.
    /// </summary>
    private Dictionary<string, string> _metaData = new ();

    public Dictionary<string, string> MetaData
    {
        get => _metaData;

        // Unlike the other members, this one is settable after construction and replaces the whole
        // dictionary.
        set => _metaData = value;
    }
}
