namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user attribute as the web API returns it.
/// </summary>
public class UserAttributeModel
{
    public int AttributeId { get; set; }

    public int Id { get; set; }

    public int UserId { get; set; }

    public string Value { get; set; }
}
