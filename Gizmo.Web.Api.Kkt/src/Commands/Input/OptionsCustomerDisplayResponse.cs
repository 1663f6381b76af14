/*
 * Customer-display capability reply with three flags that line up with TopString, BottomString and
 * CodeQR on OutputOnCustomerDisplayRequest.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    internal sealed class OptionsCustomerDisplayResponse : CommandResponse
    {
        public bool IsTopString { get; set; }
        public bool IsBottomString { get; set; }
        public bool IsCodeQR { get; set; }
    }
}
