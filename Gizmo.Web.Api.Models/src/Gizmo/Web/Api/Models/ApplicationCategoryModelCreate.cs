namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create an application category.
/// </summary>
public class ApplicationCategoryModelCreate
{
    public string Name { get; set; }

    public int? ParentId { get; set; }
}
