using MessagePack;
namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user balance as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserBalanceModel
{
    public int? AvailableCreditedTime { get; set; }

    public int? AvailableTime { get; set; }

    public decimal Deposits { get; set; }

    public decimal OnInvoicedUsage { get; set; }

    public decimal OnInvoices { get; set; }

    public decimal OnUninvoicedUsage { get; set; }

    public int Points { get; set; }

    public double TimeFixed { get; set; }

    public double TimeProduct { get; set; }
}
