namespace Gizmo.Web.Api.Models;

/// <summary>
/// An application category as the web API returns it.
/// </summary>
public class ApplicationCategoryModel
{
}
