using MessagePack;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user product time as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserProductTimeModel
{
    /// <summary>
    /// DisallowedHostGroups holds host group ids; it is null until set.
    /// </summary>
    public IEnumerable<int> DisallowedHostGroups { get; set; }

    public ProductTimeExpirationOptionType ExpirationOptions { get; set; }

    public ExpireAfterType ExpireAfterType { get; set; }

    /// <summary>
    /// ExpireAtDayTimeMinute and ExpiresAfter are plain ints; no range is enforced here.
    /// </summary>
    public int ExpireAtDayTimeMinute { get; set; }

    public ExpireFromOptionType ExpireFromOptions { get; set; }

    public int ExpiresAfter { get; set; }

    public bool IsRestrictedForHostGroup { get; set; }

    public int Minutes { get; set; }

    public ProductTimeUsageAvailabilityModel UsageAvailability { get; set; }
}
