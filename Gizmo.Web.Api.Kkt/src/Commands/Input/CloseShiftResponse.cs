/*
 * Close-shift reply that adds a QRCode string and check and session numbers, both 0 unless set.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    internal sealed class CloseShiftResponse : CommandResponse
    {
        public string QRCode { get; set; } = string.Empty;
        public int CheckNumber { get; set; }
        public int SessionNumber { get; set; }
    }
}
