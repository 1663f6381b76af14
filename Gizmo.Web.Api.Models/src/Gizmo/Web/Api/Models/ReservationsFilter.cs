using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the reservations list.
/// </summary>
public class ReservationsFilter : IModelFilter<ReservationModel>
{
    public string ContactEmail { get; set; }

    public string ContactPhone { get; set; }

    public DateTime? Date { get; set; }

    public DateTime? DateFrom { get; set; }

    public DateTime? DateTo { get; set; }

    /// <summary>
    /// This is a plain bool, so unlike the nullable criteria it is false unless set.
    /// </summary>
    public bool HideReservationsWithPin { get; set; }

    /// <summary>
    /// Hosts are plain ints here, not ReservationModelHost entries.
    /// </summary>
    public List<int> Hosts { get; set; }

    public ModelFilterPagination Pagination { get; set; }

    public ReservationStatus? Status { get; set; }

    public int? UserId { get; set; }
}
