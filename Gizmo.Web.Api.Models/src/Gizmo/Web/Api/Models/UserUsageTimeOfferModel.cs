using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user usage time offer as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserUsageTimeOfferModel
{
    public DateTime? ExpirationTime { get; set; }

    public DateTime? FirstUsageTime { get; set; }

    public int InvoiceLineId { get; set; }

    public int ProductId { get; set; }

    public DateTime PurchaseTime { get; set; }

    public int RemainingMinutes { get; set; }
}
