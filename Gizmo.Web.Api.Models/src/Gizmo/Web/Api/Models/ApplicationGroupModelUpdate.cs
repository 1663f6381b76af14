using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update an application group.
/// </summary>
public class ApplicationGroupModelUpdate : IModelIntIdentifier, IApplicationGroupModel
{
    public int Id { get; set; }

    public string Name { get; set; }
}
