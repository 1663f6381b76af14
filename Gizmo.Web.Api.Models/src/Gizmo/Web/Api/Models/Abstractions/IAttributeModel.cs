namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the attribute model and its create and update models share.
/// </summary>
public interface IAttributeModel
{
    string FriendlyName { get; set; }

    string Name { get; set; }
}
