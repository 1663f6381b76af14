using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the logs list.
/// </summary>
public class LogsFilter : IModelFilter<LogModel>
{
    /// <summary>
    /// Pairs with DateFrom and DateTo below. All three are nullable, so the date criterion can be
    /// left unset.
    /// </summary>
    public CompareRangeOptions? DateCompareOption { get; set; }

    public DateTime? DateFrom { get; set; }

    public DateTime? DateTo { get; set; }

    public string Message { get; set; }

    public CompareStringOptions? MessageCompareOption { get; set; }

    public EventTypes? MessageType { get; set; }

    public ModuleEnum? ModuleType { get; set; }

    public ModelFilterPagination Pagination { get; set; }
}
