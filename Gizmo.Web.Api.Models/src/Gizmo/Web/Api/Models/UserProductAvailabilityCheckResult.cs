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
    public static readonly UserProductAvailabilityCheckResult NoUserGroup = new UserProductAvailabilityCheckResult();

    /// <summary>
    /// The price differs from the one the client was shown.
    /// </summary>
    public static readonly UserProductAvailabilityCheckResult ChangedPrice = new UserProductAvailabilityCheckResult();

    /// <summary>
    /// The product does not exist.
    /// </summary>
    public static readonly UserProductAvailabilityCheckResult ProductNotFound = new UserProductAvailabilityCheckResult();

    /// <summary>
    /// The product may not be sold to the member.
    /// </summary>
    public static readonly UserProductAvailabilityCheckResult ProductNotAllowed = new UserProductAvailabilityCheckResult();

    /// <summary>
    /// Ordering is turned off.
    /// </summary>
    public static readonly UserProductAvailabilityCheckResult OrderingIsDisabled = new UserProductAvailabilityCheckResult();

    /// <summary>
    /// The product is not offered to the member's user group.
    /// </summary>
    public static readonly UserProductAvailabilityCheckResult ProductInGroupDisallowed = new UserProductAvailabilityCheckResult();

    /// <summary>
    /// The product is not offered to guests.
    /// </summary>
    public static readonly UserProductAvailabilityCheckResult GuestNotAllowed = new UserProductAvailabilityCheckResult();

    /// <summary>
    /// There is not enough stock.
    /// </summary>
    public static readonly UserProductAvailabilityCheckResult NotEnoughStock = new UserProductAvailabilityCheckResult();

    /// <summary>
    /// The product is not offered at this time.
    /// </summary>
    public static readonly UserProductAvailabilityCheckResult NotInDateRange = new UserProductAvailabilityCheckResult();

    /// <summary>
    /// The product can be ordered.
    /// </summary>
    public static readonly UserProductAvailabilityCheckResult Ok = new UserProductAvailabilityCheckResult() { IsAvailable = true };

    public int ProductId { get; set; }

    public bool IsAvailable { get; set; }

    public bool CanBook { get; set; }

    public bool IsNotEnoughMoney { get; set; }

    public decimal ProductPrice { get; set; }
    public decimal ProductStockOnHand { get; set; }
}
