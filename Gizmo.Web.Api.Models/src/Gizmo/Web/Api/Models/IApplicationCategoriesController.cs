namespace Gizmo.Web.Api.Models;

/// <summary>
/// Declares no members; implementing it adds no obligation to a type.
/// </summary>
public interface IApplicationCategoriesController
{
}
