using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user group as the web API returns it.
/// </summary>
public class UserGroupModel : IWebApiModel
{
    /// <summary>
    /// Nullable ids let a group have no application group, billing profile or security profile set.
    /// </summary>
    public int? ApplicationGroupId { get; set; }

    public int? BillingProfileId { get; set; }

    /// <summary>
    /// CreditLimit is nullable, so no limit stays distinct from a zero limit.
    /// </summary>
    public decimal? CreditLimit { get; set; }

    public string Description { get; set; }

    public bool DisableDeposit { get; set; }

    public bool DisableFixedTime { get; set; }

    public bool DisableTimeOffer { get; set; }

    public bool DisallowLoginFromClient { get; set; }

    public bool DisallowLoginFromManager { get; set; }

    public bool EnablePersonalStorage { get; set; }

    public bool GuestUse { get; set; }

    /// <summary>
    /// GuestUse and GuestUseOnly are independent bools; nothing here keeps them consistent.
    /// </summary>
    public bool GuestUseOnly { get; set; }

    public bool HideLogoutButton { get; set; }

    public int Id { get; set; }

    public bool IsAgeRatingEnabled { get; set; }

    public bool IsDefault { get; set; }

    public bool IsNegativeBalanceAllowed { get; set; }

    public bool IsWaitingLinePriorityEnabled { get; set; }

    public string Name { get; set; }

    public bool OverrideAgeRating { get; set; }

    public bool OverrideApplicationGroup { get; set; }

    public bool OverrideSecurityProfile { get; set; }

    public int PointsAward { get; set; }

    public int PointsAwardOptions { get; set; }

    /// <summary>
    /// The two points ratios are decimal, unlike the int PointsAward.
    /// </summary>
    public decimal PointsMoneyRatio { get; set; }

    public decimal PointsTimeRatio { get; set; }

    public UserModelRequiredInfo RequiredUserInfo { get; set; }

    public int? SecurityProfileId { get; set; }

    public int WaitingLinePriority { get; set; }
}
