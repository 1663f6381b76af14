using Gizmo.Web.Api.Models.Abstractions;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A deposit transaction as the web API returns it.
/// </summary>
public class DepositTransactionModel : IWebApiModel
{
    public decimal Amount { get; set; }

    public decimal Balance { get; set; }

    public DateTime Date { get; set; }

    public int Id { get; set; }

    /// <summary>
    /// OperatorId is required while payment method, register, shift and user ids are nullable.
    /// </summary>
    public int OperatorId { get; set; }

    public int? PaymentMethodId { get; set; }

    public int? RegisterId { get; set; }

    public int? ShiftId { get; set; }

    public DepositTransactionType Type { get; set; }

    public int? UserId { get; set; }
}
