namespace Gizmo.PointOfService.Devices.FiscalPrinters
{
    /// <summary>
    /// Settings of the printer that works through a KKM server.
    /// </summary>
    public class KkmServerOptions
    {
        /// <summary>
        /// Base address of the KKM server, e.g. http://127.0.0.1:5893/ .
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Card payments go through the acquiring terminal with device number DeviceNumber.
        /// </summary>
        public bool UseAcquiringTerminal { get; set; }

        public int DeviceNumber { get; set; }

        /// <summary>
        /// Take line VAT from GoodsVat / ServiceVat (-1, 0, 10, 20, 110, 120) instead of the receipt.
        /// </summary>
        public bool OverrideVat { get; set; }

        public int GoodsVat { get; set; } = -1;

        public int ServiceVat { get; set; } = -1;

        public bool UseLicenseServer { get; set; }

        public string LicenseServerUrl { get; set; }

        public string KkmInn { get; set; }
    }
}
