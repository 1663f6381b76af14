using Gizmo.Web.Api.Models.Abstractions;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A reservation as the web API returns it.
/// </summary>
public class ReservationModel : IWebApiModel
{
    public string ContactEmail { get; set; }

    public string ContactPhone { get; set; }

    public DateTime? Date { get; set; }

    public int? Duration { get; set; }

    /// <summary>
    /// Hosts and Users are null, not empty, when unset.
    /// </summary>
    public List<ReservationModelHost> Hosts { get; set; }

    public int Id { get; set; }

    public string Note { get; set; }

    public string Pin { get; set; }

    public ReservationStatus Status { get; set; }

    /// <summary>
    /// This is nullable here, while the create and update models use a plain int.
    /// </summary>
    public int? UserId { get; set; }

    public List<ReservationModelUser> Users { get; set; }
}
