using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A tax as the web API returns it.
/// </summary>
public class TaxModel : IWebApiModel
{
    public int Id { get; set; }

    public string Name { get; set; }

    public decimal Value { get; set; }
}
