using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a money sale preset.
/// </summary>
public class MoneySalePresetModelCreate : IMoneySalePresetModel
{
    public int DisplayOrder { get; set; }

    public string Value { get; set; }
}
