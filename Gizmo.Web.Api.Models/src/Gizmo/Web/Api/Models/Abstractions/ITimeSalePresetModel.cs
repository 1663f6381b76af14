namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the time sale preset model and its create and update models share.
/// </summary>
public interface ITimeSalePresetModel
{
    int DisplayOrder { get; set; }

    string Value { get; set; }
}
