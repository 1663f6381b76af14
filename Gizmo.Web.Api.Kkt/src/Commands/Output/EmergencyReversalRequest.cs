/*
 * Emergency-reversal request for a card operation. It names the operation by its UniversalID, the
 * value returned in the card payment replies.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class EmergencyReversalRequest : CommandRequest
    {
        public override string Command { get; set; } = "EmergencyReversal";
        public int NumDevice { get; set; }
        public string InnKkm { get; set; } = string.Empty;
        public string UniversalID { get; set; } = string.Empty;
    }
}
