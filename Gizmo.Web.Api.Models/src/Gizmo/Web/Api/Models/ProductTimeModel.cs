using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Time settings of a time product.
/// </summary>
public class ProductTimeModel
{
    public int Minutes { get; set; }

    public int ExpiresAfter { get; set; }

    public bool ExpireAfterTime { get; set; }

    public bool ExpireAtDayTime { get; set; }

    public bool ExpiresAtLogout { get; set; }

    public ExpireFromOptionType ExpiresFrom { get; set; }

    public int UseOrder { get; set; }

    public ExpireAfterType ExpireAfterType { get; set; }

    /// <summary>
    /// These are plain ints with no range check, and nothing here ties them to ExpireAtDayTime.
    /// </summary>
    public int ExpireAtDayTimeMinute { get; set; }
}
