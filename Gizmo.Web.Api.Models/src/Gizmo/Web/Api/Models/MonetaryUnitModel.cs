using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A monetary unit as the web API returns it.
/// </summary>
public class MonetaryUnitModel : IWebApiModel
{
    public int DisplayOrder { get; set; }

    public int Id { get; set; }

    public bool IsDeleted { get; set; }

    public string Name { get; set; }

    public string Value { get; set; }
}
