using Gizmo;
using MessagePack;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user usage time level as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserUsageTimeLevelModel
{
    /// <summary>
    /// ActivationOrder, ActivationTime and UsableMinutes are nullable, so readers must handle a
    /// missing value separately from zero.
    /// </summary>
    public int? ActivationOrder { get; set; }

    public DateTime? ActivationTime { get; set; }

    public bool AllowUse { get; set; }

    public int HostGroupId { get; set; }

    public int ProductId { get; set; }

    public DateTime PurchaseDate { get; set; }

    /// <summary>
    /// Rate and Rates are separate members with separate serialized keys.
    /// </summary>
    public UserUsageRateModel Rate { get; set; }

    public List<UserUsageBillRateModel> Rates { get; set; }

    public UserUsageTimeFixedModel TimeFixed { get; set; }

    public UserUsageTimeOfferModel TimeOffer { get; set; }

    public UserTimeLevelType Type { get; set; }

    public int? UsableMinutes { get; set; }

    public UsageType UsageType { get; set; }
}
