namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the users list.
/// </summary>
public class UsersFilter : IModelFilter<UserModel>
{
    public bool? IsDeleted { get; set; }

    public bool? IsDisabled { get; set; }

    public bool? IsGuest { get; set; }

    /// <summary>
    /// Pagination is a reference and may be null. Nothing in this type supplies a default.
    /// </summary>
    public ModelFilterPagination Pagination { get; set; }

    public string SmartCardUID { get; set; }

    public int? UserGroupId { get; set; }

    public string Username { get; set; }
}
