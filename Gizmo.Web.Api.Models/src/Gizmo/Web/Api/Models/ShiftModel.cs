using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A shift as the web API returns it.
/// </summary>
public class ShiftModel : IWebApiModel
{
    public DateTime? EndTime { get; set; }

    public int Id { get; set; }

    public bool IsActive { get; set; }

    public bool IsEnding { get; set; }

    public int OperatorId { get; set; }

    public int RegisterId { get; set; }

    public decimal StartCash { get; set; }

    public DateTime StartTime { get; set; }
}
