/*
 * Customer-display output request with top and bottom text lines and a QR string, each empty by
 * default.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class OutputOnCustomerDisplayRequest : CommandRequest
    {
        public override string Command { get; set; } = "OutputOnCustomerDisplay";
        public int NumDevice { get; set; }
        public string TopString { get; set; } = string.Empty;
        /// <summary>
        /// Whether each of the three strings can be shown is reported by the matching flag in
        /// OptionsCustomerDisplayResponse.
        /// </summary>
        public string CodeQR { get; set; } = string.Empty;
        public string BottomString { get; set; } = string.Empty;
    }
}
