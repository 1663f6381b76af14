using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update an attribute.
/// </summary>
public class AttributeModelUpdate : IModelIntIdentifier, IAttributeModel
{
    public string FriendlyName { get; set; }

    public int Id { get; set; }

    public string Name { get; set; }
}
