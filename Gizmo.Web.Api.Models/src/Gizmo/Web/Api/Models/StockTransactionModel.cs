using Gizmo.Web.Api.Models.Abstractions;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A stock transaction as the web API returns it.
/// </summary>
public class StockTransactionModel : IWebApiModel
{
    public decimal Amount { get; set; }

    public DateTime? Date { get; set; }

    public int Id { get; set; }

    public decimal OnHand { get; set; }

    public int OperatorId { get; set; }

    public int ProductId { get; set; }

    public int? RegisterId { get; set; }

    public int? ShiftId { get; set; }

    public StockTransactionType Type { get; set; }
}
