using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a monetary unit.
/// </summary>
public class MonetaryUnitModelUpdate : IModelIntIdentifier, IMonetaryUnitModel
{
    public int DisplayOrder { get; set; }

    public int Id { get; set; }

    public bool IsDeleted { get; set; }

    public string Name { get; set; }

    public string Value { get; set; }
}
