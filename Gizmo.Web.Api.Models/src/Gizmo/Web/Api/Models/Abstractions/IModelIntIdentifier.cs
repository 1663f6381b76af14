namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// A model that names an existing record by its integer id.
/// </summary>
public interface IModelIntIdentifier
{
    int Id { get; set; }
}
