/*
 * Models one Tinkoff receipt line whose amount is derived from price and quantity.
 */
namespace Gizmo.PaymentProviders.Models.Tinkoff.Receipt;

public class TinkoffReceiptItems
{
    public string Name { get; set; } = string.Empty;
    public int Price { get; set; }
    public int Quantity { get; set; }
    /// <summary>
    /// Computed on every read, never stored; Price 15000 and Quantity 2 give 30000, and in an
    /// unchecked context an int overflow wraps around.
    /// </summary>
    public int Amount => Price * Quantity;
    public string PaymentMethod { get; set; } = "full_prepayment";
    public string PaymentObject { get; set; } = "commodity";
    public string Tax { get; set; } = "vat0";
    public string MeasurementUnit { get; set; } = "шт";
}
