namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    /// <summary>
    /// Result of the transaction details query; only the common fields.
    /// </summary>
    internal sealed class TransactionDetailsResponse : CommandResponse
    {
    }
}
