using Gizmo.Web.Api.Models.Abstractions;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A register transaction as the web API returns it.
/// </summary>
public class RegisterTransactionModel : IWebApiModel
{
    public decimal Amount { get; set; }

    public DateTime? Date { get; set; }

    public int Id { get; set; }

    public string Note { get; set; }

    public int OperatorId { get; set; }

    public int RegisterId { get; set; }

    public int? ShiftId { get; set; }

    public RegisterTransactionType Type { get; set; }
}
