/*
 * Emergency-reversal reply that carries the same UniversalID, Amount and Slip fields as the other
 * card replies.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    internal sealed class EmergencyReversalResponse : CommandResponse
    {
        public string UniversalID { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string Slip { get; set; } = string.Empty;
    }
}
