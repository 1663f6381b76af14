using System.Text.Json.Serialization;

namespace Gizmo.PaymentProviders.Models.PaySelection;

public class PaySelectionPaymentData
{
    /// <summary>
    /// The provider overwrites this with the amount formatted to two places in invariant culture,
    /// e.g. 1234.5 becomes "1234.50".
    /// </summary>
    public string Amount { get; set; } = "0.00";
    public string Currency { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string OrderId { get; set; } = string.Empty;
    public PaySelectionPaymentExtraData ExtraData { get; set; } = new();
}

public class PaySelectionCustomerInfo
{
    public string? Email { get; set; }
    public string? ReceiptEmail { get; set; }
}

public sealed class PaySelectionReceiptClient
{
    [JsonPropertyName("email")]
    public string? Email { get; set; }
}

public sealed class PaySelectionReceiptItem
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("price")]
    public decimal Price { get; set; }

    /// <summary>
    /// Quantity is decimal rather than int. The provider sends 1, so Sum equals Price.
    /// </summary>
    [JsonPropertyName("quantity")]
    public decimal Quantity { get; set; }

    [JsonPropertyName("sum")]
    public decimal Sum { get; set; }

    [JsonPropertyName("total")]
    public decimal Total { get; set; }

    /// <summary>
    /// The provider uses the same value when no advance payment type maps.
    /// </summary>
    [JsonPropertyName("payment_method")]
    public string PaymentMethod { get; set; } = "full_payment";

    /// <summary>
    /// The provider sends 4 for services and 1 otherwise.
    /// </summary>
    [JsonPropertyName("payment_object")]
    public int PaymentObject { get; set; }

    [JsonPropertyName("vat")]
    public PaySelectionReceiptItemVat Vat { get; set; } = new();
}

public sealed class PaySelectionReceiptItemVat
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "vat0";
}

public sealed class PaySelectionReceiptVat
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "vat0";

    [JsonPropertyName("sum")]
    public decimal Sum { get; set; }
}

public sealed class PaySelectionReceiptPayment
{
    /// <summary>
    /// The provider always sends 1 here.
    /// </summary>
    [JsonPropertyName("type")]
    public int Type { get; set; }

    [JsonPropertyName("sum")]
    public decimal Sum { get; set; }
}

/// <summary>
/// Webhook notification; Amount is text.
/// </summary>
public class PaySelectionNotificationResponse
{
    public string? Event { get; set; }
    public string? TransactionId { get; set; }
    public string? OrderId { get; set; }
    /// <summary>
    /// Amount arrives as text and is parsed with the current culture before use.
    /// </summary>
    public string? Amount { get; set; }
    public string? Currency { get; set; }
}

/// <summary>
/// Error reply of the payment API.
/// </summary>
public class PaySelectionPaymentResponse
{
    public string? Code { get; set; }
    public string? Description { get; set; }
}
