using Gizmo.Web.Api.Models.Abstractions;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a user.
/// </summary>
public class UserModelCreate : IUserModel
{
    /// <summary>
    /// Has no Id, Guid or IsGuest and adds Password; otherwise it matches UserModel.
    /// </summary>
    public string Address { get; set; }

    public DateTime? BirthDate { get; set; }

    public string City { get; set; }

    public string Country { get; set; }

    public DateTime? DisabledDate { get; set; }

    public string Email { get; set; }

    public DateTime? EnableDate { get; set; }

    public string FirstName { get; set; }

    public string Identification { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsDisabled { get; set; }

    /// <summary>
    /// Nullable, so this field can be left out on create.
    /// </summary>
    public bool? IsNegativeBalanceAllowed { get; set; }

    public bool IsPersonalInfoRequested { get; set; }

    public string LastName { get; set; }

    public string MobilePhone { get; set; }

    public string Password { get; set; }

    public string Phone { get; set; }

    public string PostCode { get; set; }

    public Sex Sex { get; set; }

    public string SmartCardUid { get; set; }

    /// <summary>
    /// UserGroupId is a non-nullable int, so it defaults to 0 when not set.
    /// </summary>
    public int UserGroupId { get; set; }

    public string Username { get; set; }
}
