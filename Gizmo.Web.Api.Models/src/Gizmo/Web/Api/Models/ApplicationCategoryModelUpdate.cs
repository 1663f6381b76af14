namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update an application category.
/// </summary>
public class ApplicationCategoryModelUpdate
{
}
