namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the application group model and its create and update models share.
/// </summary>
public interface IApplicationGroupModel
{
    string Name { get; set; }
}
