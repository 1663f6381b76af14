namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the product bundled model and its create and update models share.
/// </summary>
public interface IProductBundledModel
{
    int ProductId { get; set; }

    int Quantity { get; set; }
}
