namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the application enterprise model and its create and update models share.
/// </summary>
public interface IApplicationEnterpriseModel
{
    string Name { get; set; }
}
