/*
 * Cash-deposit reply; it adds only CheckNumber, which stays 0 unless set.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    internal sealed class DepositingCashResponse : CommandResponse
    {
        public int CheckNumber { get; set; }
    }
}
