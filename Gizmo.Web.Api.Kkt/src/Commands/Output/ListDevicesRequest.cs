/*
 * Device-list request. Beside NumDevice and InnKkm it has nullable filter-like fields that share
 * names with ListDevicesResponseUnit.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using System;
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class ListDevicesRequest : CommandRequest
    {
        public override string Command { get; set; } = "List";
        public int NumDevice { get; set; }
        public string InnKkm { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so unset (null) is distinct from false; the same holds for each bool? and
        /// DateTime? below.
        /// </summary>
        public bool? Active { get; set; }
        public bool? OnOff { get; set; }
        public bool? OFD_Error { get; set; }
        public DateTime? OFD_DateErrorDoc { get; set; }
        public DateTime? FN_DateEnd { get; set; }
        public bool? FN_MemOverflowl { get; set; }
        public bool? FN_IsFiscal { get; set; }
    }
}
