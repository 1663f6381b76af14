/*
 * Device-list reply. ListUnit holds one ListDevicesResponseUnit per device, and each unit carries
 * identifiers, network and tax details, on and active flags, the last OFD error and FN and paper
 * state. The nullable filters on ListDevicesRequest share names with several of these fields.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using System;
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    internal sealed class ListDevicesResponse : CommandResponse
    {
        /// <summary>
        /// Starts as the shared empty array, so callers can loop over it safely when no devices
        /// come back.
        /// </summary>
        public ListDevicesResponseUnit[] ListUnit { get; set; } = Array.Empty<ListDevicesResponseUnit>();
    }

    internal sealed class ListDevicesResponseUnit
    {
        /// <summary>
        /// IdDevice is a string and NumDevice an int. Requests carry NumDevice, and
        /// OpenShiftRequest and CloseShiftRequest also carry IdDevice.
        /// </summary>
        public string IdDevice { get; set; } = string.Empty;
        public int NumDevice { get; set; }
        public string TypeDevice { get; set; } = string.Empty;
        public string IdTypeDevice { get; set; } = string.Empty;
        public string IP { get; set; } = string.Empty;
        public string NameDevice { get; set; } = string.Empty;
        public string KktNumber { get; set; } = string.Empty;
        public string INN { get; set; } = string.Empty;
        public string TaxVariant { get; set; } = string.Empty;
        public bool OnOff { get; set; }
        public bool Active { get; set; }
        /// <summary>
        /// AddDate, OFD_DateErrorDoc and FN_DateEnd read as DateTime.MinValue when unset, never
        /// null.
        /// </summary>
        public DateTime AddDate { get; set; }
        /// <summary>
        /// Unlike GetDataKktResponseInfo.OFD_Error, this one is a non-nullable string with an empty
        /// default.
        /// </summary>
        public string OFD_Error { get; set; } = string.Empty;
        public int OFD_NumErrorDoc { get; set; }
        public DateTime OFD_DateErrorDoc { get; set; }
        public DateTime FN_DateEnd { get; set; }
        /// <summary>
        /// The name is spelled FN_MemOverflowl here and in ListDevicesRequest, so the two must be
        /// kept in step.
        /// </summary>
        public bool FN_MemOverflowl { get; set; }
        public bool FN_IsFiscal { get; set; }
        public bool PaperOver { get; set; }
    }
}
