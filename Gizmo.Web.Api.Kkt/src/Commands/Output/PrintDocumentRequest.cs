/*
 * Document print request that sends a device number and an array of CheckString lines.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using System;
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class PrintDocumentRequest : CommandRequest
    {
        public override string Command { get; set; } = "PrintDocument";
        public int NumDevice { get; set; }
        /// <summary>
        /// Starts as the shared empty array, so an unset request sends no lines rather than null.
        /// </summary>
        public CheckString[] CheckStrings { get; set; } = Array.Empty<CheckString>();
    }
}
