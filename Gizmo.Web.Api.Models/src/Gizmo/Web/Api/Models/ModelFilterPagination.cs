using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// With MessagePackObject(true), members are keyed by name, so renaming a property changes the wire
/// format.
/// </summary>
[MessagePackObject(true)]
public class ModelFilterPagination
{
    public PaginationCursor Cursor { get; set; }

    public bool IsAsc { get; set; }

    public bool IsScroll { get; set; }

    public int Limit { get; set; }

    public string SortBy { get; set; }
}
