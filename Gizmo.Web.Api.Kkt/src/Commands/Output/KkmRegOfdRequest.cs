/*
 * OFD registration request. The outer object carries the device, the cashier and NotPrint, and
 * nests a KkmRegOfdRequestCommand with the OFD server, organization and mode settings. Because the
 * nested type also derives from CommandRequest, it has its own Command, IdCommand, Timeout and
 * KeySubLicensing apart from the outer ones.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class KkmRegOfdRequest : CommandRequest
    {
        public override string Command { get; set; } = "KkmRegOfd";
        public int NumDevice { get; set; }
        public string CashierName { get; set; } = string.Empty;
        public string CashierVATIN { get; set; } = string.Empty;
        public bool NotPrint { get; set; }
        /// <summary>
        /// Built eagerly with the "Open" command name, so the nested block is present even if no
        /// field of it is set.
        /// </summary>
        public KkmRegOfdRequestCommand RegKkmOfd { get; set; } = new KkmRegOfdRequestCommand();
    }

    /// <summary>
    /// Registration settings. Deriving from CommandRequest gives each instance its own GUID,
    /// distinct from the outer request's IdCommand.
    /// </summary>
    internal sealed class KkmRegOfdRequestCommand : CommandRequest
    {
        /// <summary>
        /// Defaults to "Open". Set another value here to send a different nested command name.
        /// </summary>
        public override string Command { get; set; } = "Open";
        public string UrlServerOfd { get; set; } = string.Empty;
        public string PortServerOfd { get; set; } = string.Empty;
        public string NameOFD { get; set; } = string.Empty;
        public string UrlOfd { get; set; } = string.Empty;
        public string InnOfd { get; set; } = string.Empty;
        public string NameOrganization { get; set; } = string.Empty;
        public string InnOrganization { get; set; } = string.Empty;
        public string RegNumber { get; set; } = string.Empty;
        /// <summary>
        /// SetFfdVersion is an int that stays 0 unless set explicitly.
        /// </summary>
        public int SetFfdVersion { get; set; }
        /// <summary>
        /// These six mode flags share names with those on GetDataKktResponseInfo, so current device
        /// settings can be copied across.
        /// </summary>
        public bool EncryptionMode { get; set; }
        public bool OfflineMode { get; set; }
        public bool AutomaticMode { get; set; }
        public bool InternetMode { get; set; }
        public bool BSOMode { get; set; }
        public bool ServiceMode { get; set; }
        public string AddressSettle { get; set; } = string.Empty;
        public string PlaceSettle { get; set; } = string.Empty;
        public string SenderEmail { get; set; } = string.Empty;
        public string TaxVariant { get; set; } = string.Empty;
        public bool PrinterAutomatic { get; set; }
        public string AutomaticNumber { get; set; } = string.Empty;
        public bool SaleExcisableGoods { get; set; }
        public string SignOfAgent { get; set; } = string.Empty;
        public bool SignOfGambling { get; set; }
        public bool SignOfLottery { get; set; }
    }
}
