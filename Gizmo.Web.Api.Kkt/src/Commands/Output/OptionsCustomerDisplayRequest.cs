/*
 * Request for customer-display options, carrying only a device number.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class OptionsCustomerDisplayRequest : CommandRequest
    {
        public override string Command { get; set; } = "OptionsCustomerDisplay";
        public int NumDevice { get; set; }
    }
}
