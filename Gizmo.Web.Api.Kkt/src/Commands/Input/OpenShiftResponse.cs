/*
 * Open-shift reply that adds a QRCode string and check and session numbers; it has the same shape
 * as CloseShiftResponse.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    internal sealed class OpenShiftResponse : CommandResponse
    {
        public string QRCode { get; set; } = string.Empty;
        public int CheckNumber { get; set; }
        public int SessionNumber { get; set; }
    }
}
