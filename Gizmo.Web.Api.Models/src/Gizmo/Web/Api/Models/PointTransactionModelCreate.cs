using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a point transaction.
/// </summary>
public class PointTransactionModelCreate
{
    public int Amount { get; set; }

    public LoyalityPointsTransactionType Type { get; set; }

    public int UserId { get; set; }
}
