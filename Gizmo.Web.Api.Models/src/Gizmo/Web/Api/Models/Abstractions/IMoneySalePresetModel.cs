namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the money sale preset model and its create and update models share.
/// </summary>
public interface IMoneySalePresetModel
{
    int DisplayOrder { get; set; }

    string Value { get; set; }
}
