namespace Gizmo.Web.Api.Models;

/// <summary>
/// A shift expected transaction as the web API returns it.
/// </summary>
public class ShiftExpectedTransactionModel
{
    public decimal Amount { get; set; }

    public int Count { get; set; }

    public int PaymentMethodId { get; set; }
}
