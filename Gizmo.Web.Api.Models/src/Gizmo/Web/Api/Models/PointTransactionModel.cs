using Gizmo.Web.Api.Models.Abstractions;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A point transaction as the web API returns it.
/// </summary>
public class PointTransactionModel : IWebApiModel
{
    /// <summary>
    /// Points are whole numbers, held as int.
    /// </summary>
    public int Amount { get; set; }

    public int Balance { get; set; }

    public DateTime? Date { get; set; }

    public int Id { get; set; }

    public bool IsVoided { get; set; }

    /// <summary>
    /// OperatorId is a plain int, while RegisterId and ShiftId are nullable.
    /// </summary>
    public int OperatorId { get; set; }

    public int? RegisterId { get; set; }

    public int? ShiftId { get; set; }

    public LoyalityPointsTransactionType Type { get; set; }

    public int UserId { get; set; }
}
