namespace Gizmo.Web.Api.Models;

/// <summary>
/// A shift start as the web API returns it.
/// </summary>
public class ShiftStartModel
{
    public int RegisterId { get; set; }

    public decimal StartCash { get; set; }
}
