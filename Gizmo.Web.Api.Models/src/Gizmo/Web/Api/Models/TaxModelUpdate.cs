using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a tax.
/// </summary>
public class TaxModelUpdate : IModelIntIdentifier, ITaxModel
{
    public int Id { get; set; }

    public string Name { get; set; }

    public decimal Value { get; set; }
}
