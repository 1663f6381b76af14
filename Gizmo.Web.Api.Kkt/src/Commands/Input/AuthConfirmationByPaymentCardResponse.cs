/*
 * Reply type for confirming a card authorization; it adds UniversalID, Amount and Slip text to the
 * CommandResponse fields.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    internal sealed class AuthConfirmationByPaymentCardResponse : CommandResponse
    {
        public string UniversalID { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string Slip { get; set; } = string.Empty;
    }
}
