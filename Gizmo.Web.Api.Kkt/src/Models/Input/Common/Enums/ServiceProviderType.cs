namespace Gizmo.Web.Api.Kkt.Models.Input.Common.Enums;

/// <summary>
/// Agent sign of a line.
/// </summary>
public enum ServiceProviderType
{
    BankPayingAgent = 0,
    BankPayingSubagent = 1,
    PayingAgent = 2,
    PayingSubagent = 3,
    Attorney = 4,
    CommissionAgent = 5,
    Agent = 6,
}
