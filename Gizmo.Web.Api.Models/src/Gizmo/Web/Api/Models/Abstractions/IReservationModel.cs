using Gizmo.Web.Api.Models;
using SharedLib;

namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the reservation model and its create and update models share.
/// </summary>
public interface IReservationModel
{
    string ContactEmail { get; set; }

    string ContactPhone { get; set; }

    DateTime? Date { get; set; }

    int? Duration { get; set; }

    List<ReservationModelHost> Hosts { get; set; }

    string Note { get; set; }

    string Pin { get; set; }

    ReservationStatus Status { get; set; }

    int UserId { get; set; }

    List<ReservationModelUser> Users { get; set; }
}
