using MessagePack;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user profile as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserProfileModel
{
    /// <summary>
    /// Same fields as UserProfileModelCreate plus Id. Keys are property names, so renaming one
    /// breaks MessagePack compatibility.
    /// </summary>
    public string Address { get; set; }

    public DateTime? BirthDate { get; set; }

    public string City { get; set; }

    public string Country { get; set; }

    public string Email { get; set; }

    public string FirstName { get; set; }

    public int Id { get; set; }

    public string LastName { get; set; }

    public string MobilePhone { get; set; }

    public string Phone { get; set; }

    public string PostCode { get; set; }

    public Sex Sex { get; set; }

    public string Username { get; set; }
}
