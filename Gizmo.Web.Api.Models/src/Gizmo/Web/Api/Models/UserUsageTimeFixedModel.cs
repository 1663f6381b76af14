using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user usage time fixed as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserUsageTimeFixedModel
{
    public int InvoiceLineId { get; set; }

    public DateTime PurchaseTime { get; set; }

    public int RemainingMinutes { get; set; }

    public int TotalMinutes { get; set; }
}
