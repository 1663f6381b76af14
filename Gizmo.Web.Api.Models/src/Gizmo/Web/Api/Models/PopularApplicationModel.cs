using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A popular application as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class PopularApplicationModel
{
    public int Id { get; set; }

    public decimal? TotalExecutionTime { get; set; }
}
