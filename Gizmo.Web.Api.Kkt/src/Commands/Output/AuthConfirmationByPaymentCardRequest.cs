/*
 * Outgoing command payload with the fixed name "AuthConfirmationByPaymentCard", carrying InnKkm,
 * UniversalID, a device number and a decimal amount.
 */
using Gizmo.Web.Api.Kkt.Commands.Output.Common;

namespace Gizmo.Web.Api.Kkt.Commands.Output;

internal sealed class AuthConfirmationByPaymentCardRequest : CommandRequest
{
    public override string Command { get; set; } = "AuthConfirmationByPaymentCard";
    public string InnKkm { get; set; } = string.Empty;
    public string UniversalID { get; set; } = string.Empty;
    public int NumDevice { get; set; }
    public decimal Amount { get; set; }
}
