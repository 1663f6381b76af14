/*
 * Outgoing payload whose Command string is spelled "AuthorisationByPaymentCard", unlike the class
 * name, carrying InnKkm, device number and amount.
 */
using Gizmo.Web.Api.Kkt.Commands.Output.Common;

namespace Gizmo.Web.Api.Kkt.Commands.Output;

internal sealed class AuthorizationByPaymentCardRequest : CommandRequest
{
    public override string Command { get; set; } = "AuthorisationByPaymentCard";
    public string InnKkm { get; set; } = string.Empty;
    public int NumDevice { get; set; }
    public decimal Amount { get; set; }
}
