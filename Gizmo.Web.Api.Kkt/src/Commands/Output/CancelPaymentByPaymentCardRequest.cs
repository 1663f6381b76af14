/*
 * Outgoing "CancelPaymentByPaymentCard" payload with the same fields as the auth-confirmation
 * request; strings start empty and numbers start at zero.
 */
using Gizmo.Web.Api.Kkt.Commands.Output.Common;

namespace Gizmo.Web.Api.Kkt.Commands.Output;

internal sealed class CancelPaymentByPaymentCardRequest : CommandRequest
{
    public override string Command { get; set; } = "CancelPaymentByPaymentCard";
    public string InnKkm { get; set; } = string.Empty;
    public string UniversalID { get; set; } = string.Empty;
    public int NumDevice { get; set; }
    public decimal Amount { get; set; }
}
