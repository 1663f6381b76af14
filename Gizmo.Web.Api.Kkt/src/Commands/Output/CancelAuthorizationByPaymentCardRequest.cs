/*
 * Outgoing payload whose Command string is spelled "CancelAuthorisationByPaymentCard", carrying
 * UniversalID, InnKkm, device number and amount; its strings default to empty rather than null.
 */
using Gizmo.Web.Api.Kkt.Commands.Output.Common;

namespace Gizmo.Web.Api.Kkt.Commands.Output;

internal sealed class CancelAuthorizationByPaymentCardRequest : CommandRequest
{
    public override string Command { get; set; } = "CancelAuthorisationByPaymentCard";
    public string InnKkm { get; set; } = string.Empty;
    public string UniversalID { get; set; } = string.Empty;
    public int NumDevice { get; set; }
    public decimal Amount { get; set; }
}
