using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Whether a member can buy a product now, and at which price.
/// </summary>
[MessagePackObject(true)]
public class UserProductAvailabilityCheckResult
{
    /// <summary>
    /// The member has no user group, so no price applies.
    /// </summary>
    public static UserProductAvailabilityCheckResult NoUserGroup => new UserProductAvailabilityCheckResult();

    /// <summary>
    /// The price differs from the one the client was shown.
    /// </summary>
    public static UserProductAvailabilityCheckResult ChangedPrice => new UserProductAvailabilityCheckResult();

    public int ProductId { get; set; }

    public bool IsAvailable { get; set; }

    public bool CanBook { get; set; }

    public bool IsNotEnoughMoney { get; set; }

    public decimal ProductPrice { get; set; }
}
