using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// An asset transaction as the web API returns it.
/// </summary>
public class AssetTransactionModel : IWebApiModel
{
    public int AssetId { get; set; }

    public int? AssetTypeId { get; set; }

    /// <summary>
    /// CheckInOperatorId may be null, yet CheckInTime cannot; unset, it reads DateTime.MinValue.
    /// </summary>
    public int? CheckInOperatorId { get; set; }

    public DateTime CheckInTime { get; set; }

    public int CheckOutOperatorId { get; set; }

    public DateTime? Date { get; set; }

    public int Id { get; set; }

    public bool IsActive { get; set; }

    public int RegisterId { get; set; }

    public int ShiftId { get; set; }
}
