using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create an attribute.
/// </summary>
public class AttributeModelCreate : IAttributeModel
{
    public string FriendlyName { get; set; }

    public string Name { get; set; }
}
