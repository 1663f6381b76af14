using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update an application category.
/// </summary>
public class ApplicationCategoryModelUpdate : IModelIntIdentifier
{
    public int Id { get; set; }

    public string Name { get; set; }

    public int? ParentId { get; set; }
}
