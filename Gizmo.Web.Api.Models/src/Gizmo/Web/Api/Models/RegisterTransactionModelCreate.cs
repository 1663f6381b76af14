using Gizmo.Web.Api.Models.Abstractions;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a register transaction.
/// </summary>
public class RegisterTransactionModelCreate : IRegisterTransactionModel
{
    public decimal Amount { get; set; }

    public string Note { get; set; }

    public RegisterTransactionType Type { get; set; }
}
