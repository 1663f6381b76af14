using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the user popular executables list.
/// </summary>
[MessagePackObject(true)]
public class UserPopularExecutablesFilter
{
    public bool CurrentUserOnly { get; set; }

    public DateTime DateFrom { get; set; }

    public int Limit { get; set; }
}
