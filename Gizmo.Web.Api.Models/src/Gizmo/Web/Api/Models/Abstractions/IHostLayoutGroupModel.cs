namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the host layout group model and its create and update models share.
/// </summary>
public interface IHostLayoutGroupModel
{
    int DisplayOrder { get; set; }

    string Name { get; set; }
}
