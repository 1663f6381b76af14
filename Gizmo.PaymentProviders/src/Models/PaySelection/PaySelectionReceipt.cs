/*
 * Models a PaySelection receipt: total, company, client, and item, VAT and payment collections,
 * with lowercase JSON names.
 */
using System.Text.Json.Serialization;

namespace Gizmo.PaymentProviders.Models.PaySelection;

public sealed class PaySelectionReceipt
{
    [JsonPropertyName("total")]
    public decimal Total { get; set; }

    [JsonPropertyName("company")]
    public PaySelectionCompany Company { get; set; } = new PaySelectionCompany();

    [JsonPropertyName("client")]
    public PaySelectionReceiptClient Client { get; set; } = new PaySelectionReceiptClient();

    /// <summary>
    /// Позиции чека.
    /// </summary>
    [JsonPropertyName("items")]
    public ICollection<PaySelectionReceiptItem> Items { get; } = new HashSet<PaySelectionReceiptItem>();

    /// <summary>
    /// Информация НДС по группам товаров
    /// </summary>
    [JsonPropertyName("vats")]
    public ICollection<PaySelectionReceiptVat> Vats { get; } = new HashSet<PaySelectionReceiptVat>();

    /// <summary>
    /// Информация по оплате чека.
    /// </summary>
    [JsonPropertyName("payments")]
    public ICollection<PaySelectionReceiptPayment> Payments { get; } = new HashSet<PaySelectionReceiptPayment>();
}
