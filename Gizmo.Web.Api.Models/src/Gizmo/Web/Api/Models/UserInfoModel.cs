namespace Gizmo.Web.Api.Models;

/// <summary>
/// Uses Surname where the other user models use LastName.
/// </summary>
public class UserInfoModel
{
    public string Email { get; set; }

    public string FirstName { get; set; }

    public int Id { get; set; }

    public string MobilePhone { get; set; }

    public string NickName { get; set; }

    public string Surname { get; set; }
}
