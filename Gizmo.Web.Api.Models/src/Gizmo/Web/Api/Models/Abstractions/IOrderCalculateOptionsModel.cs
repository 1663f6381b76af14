using Gizmo.Web.Api.Models;

namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the order calculate options model and its create and update models share.
/// </summary>
public interface IOrderCalculateOptionsModel
{
    List<OrderLineModel> OrderLines { get; set; }
}
