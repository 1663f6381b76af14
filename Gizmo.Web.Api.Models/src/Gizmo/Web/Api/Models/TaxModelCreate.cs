using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a tax.
/// </summary>
public class TaxModelCreate : ITaxModel
{
    public string Name { get; set; }

    public decimal Value { get; set; }
}
