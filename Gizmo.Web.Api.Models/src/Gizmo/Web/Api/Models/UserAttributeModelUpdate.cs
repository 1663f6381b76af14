namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a user attribute.
/// </summary>
public class UserAttributeModelUpdate
{
    public int AttributeId { get; set; }

    public int Id { get; set; }

    public int UserId { get; set; }

    public string Value { get; set; }
}
