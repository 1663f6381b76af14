namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    /// <summary>
    /// Result of printing a non-fiscal document; only the common fields.
    /// </summary>
    internal sealed class PrintDocumentResponse : CommandResponse
    {
    }
}
