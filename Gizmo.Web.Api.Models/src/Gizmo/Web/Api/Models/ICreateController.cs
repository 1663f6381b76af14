namespace Gizmo.Web.Api.Models;

/// <summary>
/// Declares no members, and T carries no constraint, so any type fits.
/// </summary>
public interface ICreateController<T>
{
}
