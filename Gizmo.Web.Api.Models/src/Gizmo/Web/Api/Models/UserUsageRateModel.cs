using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user usage rate as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserUsageRateModel
{
    public int BillRateId { get; set; }

    public decimal HourlyRate { get; set; }

    public bool InCredit { get; set; }

    public int? RemainingMinutes { get; set; }
}
