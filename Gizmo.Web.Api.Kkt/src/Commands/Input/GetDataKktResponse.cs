/*
 * Device-data reply. Top-level fields give the URL, the current check and session numbers and
 * LineLength. A nested GetDataKktResponseInfo carries the mode flags, the OFD server and
 * organization settings, device identifiers, the last OFD error and the FN state. Several of these
 * mode flags and settings match the fields that KkmRegOfdRequestCommand sends, so a reply can be
 * compared with a registration request field by field.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using System;
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    internal sealed class GetDataKktResponse : CommandResponse
    {
        public string URL { get; set; } = string.Empty;
        public int CheckNumber { get; set; }
        public int SessionNumber { get; set; }
        /// <summary>
        /// LineLength is 0 unless the reply sets it, so treat 0 as unknown before using it to size
        /// printed lines.
        /// </summary>
        public int LineLength { get; set; }
        /// <summary>
        /// Built eagerly, so Info.SomeField never throws for a missing object; an absent block just
        /// yields defaults.
        /// </summary>
        public GetDataKktResponseInfo Info { get; set; } = new GetDataKktResponseInfo();
    }

    /// <summary>
    /// Device settings and state. Its six mode booleans match the flags of the same name on
    /// KkmRegOfdRequestCommand.
    /// </summary>
    internal sealed class GetDataKktResponseInfo
    {
        public bool EncryptionMode { get; set; }
        public bool OfflineMode { get; set; }
        public bool AutomaticMode { get; set; }
        public bool InternetMode { get; set; }
        public bool BSOMode { get; set; }
        public bool ServiceMode { get; set; }
        public string UrlServerOfd { get; set; } = string.Empty;
        public string PortServerOfd { get; set; } = string.Empty;
        public string NameOFD { get; set; } = string.Empty;
        public string UrlOfd { get; set; } = string.Empty;
        public string InnOfd { get; set; } = string.Empty;
        public string NameOrganization { get; set; } = string.Empty;
        public string TaxVariant { get; set; } = string.Empty;
        public string AddressSettle { get; set; } = string.Empty;
        public string InnOrganization { get; set; } = string.Empty;
        public string KktNumber { get; set; } = string.Empty;
        public string FnNumber { get; set; } = string.Empty;
        public string RegNumber { get; set; } = string.Empty;
        /// <summary>
        /// This is the only nullable string here. It starts empty but can be set to null, so check
        /// for both null and empty before reading an error.
        /// </summary>
        public string? OFD_Error { get; set; } = string.Empty;
        public int OFD_NumErrorDoc { get; set; }
        /// <summary>
        /// An unset DateTime is DateTime.MinValue, not null, so compare against MinValue to detect
        /// a missing date; the same holds for FN_DateEnd.
        /// </summary>
        public DateTime OFD_DateErrorDoc { get; set; }
        public bool FN_IsFiscal { get; set; }
        public DateTime FN_DateEnd { get; set; }
        /// <summary>
        /// Kept as a raw int; this type maps no names to its values.
        /// </summary>
        public int SessionState { get; set; }
    }
}
