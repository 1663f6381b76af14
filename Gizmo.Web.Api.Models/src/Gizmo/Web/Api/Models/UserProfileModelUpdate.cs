using MessagePack;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a user profile.
/// </summary>
[MessagePackObject(true)]
public class UserProfileModelUpdate
{
    public DateTime? BirthDate { get; set; }

    public string Country { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public Sex Sex { get; set; }
}
