/*
 * Card-payment reply. Its UniversalID is the value that later reversal and return requests carry.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    internal sealed class PayByPaymentCardResponse : CommandResponse
    {
        public string UniversalID { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string Slip { get; set; } = string.Empty;
    }
}
