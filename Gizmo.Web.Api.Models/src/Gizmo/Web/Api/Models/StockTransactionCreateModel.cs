using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Amount is decimal, so fractional quantities can be held, and its sign is not checked here.
/// </summary>
public class StockTransactionCreateModel
{
    public decimal Amount { get; set; }

    public int ProductId { get; set; }

    public StockTransactionType Type { get; set; }
}
