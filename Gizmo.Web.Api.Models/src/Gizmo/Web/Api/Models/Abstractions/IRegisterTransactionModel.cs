using SharedLib;

namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the register transaction model and its create and update models share.
/// </summary>
public interface IRegisterTransactionModel
{
    decimal Amount { get; set; }

    string Note { get; set; }

    RegisterTransactionType Type { get; set; }
}
