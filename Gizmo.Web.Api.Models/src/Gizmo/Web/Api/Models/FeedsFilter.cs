using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the feeds list.
/// </summary>
[MessagePackObject(true)]
public class FeedsFilter : IModelFilter<FeedModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
