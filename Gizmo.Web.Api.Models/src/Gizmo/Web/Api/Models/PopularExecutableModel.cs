using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A popular executable as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class PopularExecutableModel
{
    public int Id { get; set; }

    public decimal? TotalExecutionTime { get; set; }
}
