using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a time sale preset.
/// </summary>
public class TimeSalePresetModelUpdate : IModelIntIdentifier, ITimeSalePresetModel
{
    public int DisplayOrder { get; set; }

    public int Id { get; set; }

    public string Value { get; set; }
}
