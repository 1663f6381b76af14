/*
 * Models a Tinkoff receipt with tax defaults, contact details, payment split and items.
 */
namespace Gizmo.PaymentProviders.Models.Tinkoff.Receipt;

public class TinkoffReceipt
{
    public string Taxation { get; init; } = "osn";
    public string FfdVersion { get; init; } = "1.2";

    public TinkoffReceipt()
    {
        // Sets Items to an empty sequence so it is never null unless a caller sets it.
        Items = Enumerable.Empty<TinkoffReceiptItems>();
    }

    public string? Email { get; init; }
    public string? Phone { get; init; }
    public TinkoffReceiptPayments? Payments { get; init; }
    public IEnumerable<TinkoffReceiptItems> Items { get; init; }
}
