/*
 * Agent details attached to a register entry: the paying agent's operation and phone, plus contact
 * fields for the payments operator and the money-transfer operator. All are strings that default
 * to empty rather than null.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output;

internal sealed class CheckStringRegisterAgentData
{
    public string PayingAgentOperation { get; set; } = string.Empty;
    public string PayingAgentPhone { get; set; } = string.Empty;
    public string ReceivePaymentsOperatorPhone { get; set; } = string.Empty;
    public string MoneyTransferOperatorPhone { get; set; } = string.Empty;
    public string MoneyTransferOperatorName { get; set; } = string.Empty;
    public string MoneyTransferOperatorAddress { get; set; } = string.Empty;
    public string MoneyTransferOperatorVATIN { get; set; } = string.Empty;
}
