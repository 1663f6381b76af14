using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a money sale preset.
/// </summary>
public class MoneySalePresetModelUpdate : IModelIntIdentifier, IMoneySalePresetModel
{
    public int DisplayOrder { get; set; }

    public int Id { get; set; }

    public string Value { get; set; }
}
