namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the feeds list.
/// </summary>
public class FeedsFilter : IModelFilter<FeedModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
