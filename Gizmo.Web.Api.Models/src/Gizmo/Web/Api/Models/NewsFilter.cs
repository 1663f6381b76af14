using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the news list.
/// </summary>
[MessagePackObject(true)]
public class NewsFilter : IModelFilter<NewsModel>
{
    public DateTime? EndDate { get; set; }

    public ModelFilterPagination Pagination { get; set; }

    public DateTime? StartDate { get; set; }
}
