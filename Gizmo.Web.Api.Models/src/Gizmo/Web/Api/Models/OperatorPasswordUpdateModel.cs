namespace Gizmo.Web.Api.Models;

/// <summary>
/// Password is its only member. No operator Id travels with it.
/// </summary>
public class OperatorPasswordUpdateModel
{
    public string Password { get; set; }
}
