using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a time sale preset.
/// </summary>
public class TimeSalePresetModelCreate : ITimeSalePresetModel
{
    public int DisplayOrder { get; set; }

    public string Value { get; set; }
}
