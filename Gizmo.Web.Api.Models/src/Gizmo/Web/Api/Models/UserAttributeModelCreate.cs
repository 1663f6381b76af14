namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a user attribute.
/// </summary>
public class UserAttributeModelCreate
{
    public int AttributeId { get; set; }

    public string Value { get; set; }
}
