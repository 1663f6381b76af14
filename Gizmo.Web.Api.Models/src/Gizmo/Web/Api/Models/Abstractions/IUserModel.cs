using SharedLib;

namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the user model and its create and update models share.
/// </summary>
public interface IUserModel
{
    string Address { get; set; }

    DateTime? BirthDate { get; set; }

    string City { get; set; }

    string Country { get; set; }

    /// <summary>
    /// EnableDate and DisabledDate also appear on UserEnabledChangedEventMessage.
    /// </summary>
    DateTime? DisabledDate { get; set; }

    string Email { get; set; }

    DateTime? EnableDate { get; set; }

    string FirstName { get; set; }

    string Identification { get; set; }

    bool IsDeleted { get; set; }

    bool IsDisabled { get; set; }

    /// <summary>
    /// Nullable here, while the user group's flag is a plain bool.
    /// </summary>
    bool? IsNegativeBalanceAllowed { get; set; }

    bool IsPersonalInfoRequested { get; set; }

    string LastName { get; set; }

    string MobilePhone { get; set; }

    string Phone { get; set; }

    string PostCode { get; set; }

    Sex Sex { get; set; }

    string SmartCardUid { get; set; }

    /// <summary>
    /// Not nullable: every user names a user group.
    /// </summary>
    int UserGroupId { get; set; }

    string Username { get; set; }
}
