using Gizmo.Web.Api.Models;

namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the user group model and its create and update models share.
/// </summary>
public interface IUserGroupModel
{
    int? ApplicationGroupId { get; set; }

    int? BillingProfileId { get; set; }

    /// <summary>
    /// Nullable, while the other money fields of the group are plain decimals.
    /// </summary>
    decimal? CreditLimit { get; set; }

    string Description { get; set; }

    bool DisableDeposit { get; set; }

    bool DisableFixedTime { get; set; }

    bool DisableTimeOffer { get; set; }

    bool DisallowLoginFromClient { get; set; }

    bool DisallowLoginFromManager { get; set; }

    bool EnablePersonalStorage { get; set; }

    bool GuestUse { get; set; }

    /// <summary>
    /// A separate flag from GuestUse; nothing here ties the two together.
    /// </summary>
    bool GuestUseOnly { get; set; }

    bool HideLogoutButton { get; set; }

    bool IsAgeRatingEnabled { get; set; }

    bool IsDefault { get; set; }

    bool IsNegativeBalanceAllowed { get; set; }

    bool IsWaitingLinePriorityEnabled { get; set; }

    string Name { get; set; }

    bool OverrideAgeRating { get; set; }

    bool OverrideApplicationGroup { get; set; }

    bool OverrideSecurityProfile { get; set; }

    int PointsAward { get; set; }

    /// <summary>
    /// A plain int, not an enum.
    /// </summary>
    int PointsAwardOptions { get; set; }

    /// <summary>
    /// Decimal ratios for money and time.
    /// </summary>
    decimal PointsMoneyRatio { get; set; }

    decimal PointsTimeRatio { get; set; }

    UserModelRequiredInfo RequiredUserInfo { get; set; }

    int? SecurityProfileId { get; set; }

    int WaitingLinePriority { get; set; }
}
