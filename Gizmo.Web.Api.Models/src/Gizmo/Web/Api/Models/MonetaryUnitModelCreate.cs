using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a monetary unit.
/// </summary>
public class MonetaryUnitModelCreate : IMonetaryUnitModel
{
    public int DisplayOrder { get; set; }

    public bool IsDeleted { get; set; }

    public string Name { get; set; }

    public string Value { get; set; }
}
