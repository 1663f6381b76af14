using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Names differ from the user models: Mobile is used instead of MobilePhone, and State has no
/// matching field there.
/// </summary>
[MessagePackObject(true)]
public class UserModelRequiredInfo
{
    public bool Address { get; set; }

    public bool BirthDate { get; set; }

    public bool City { get; set; }

    public bool Country { get; set; }

    public bool Email { get; set; }

    public bool FirstName { get; set; }

    public bool LastName { get; set; }

    public bool Mobile { get; set; }

    public bool Password { get; set; }

    public bool Phone { get; set; }

    public bool PostCode { get; set; }

    public bool Sex { get; set; }

    public bool State { get; set; }
}
