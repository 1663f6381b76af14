namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the variable model and its create and update models share.
/// </summary>
public interface IVariableModel
{
    bool AvailableInClient { get; set; }

    bool AvailableInManager { get; set; }

    bool AvailableInServer { get; set; }

    string Name { get; set; }

    string Value { get; set; }
}
