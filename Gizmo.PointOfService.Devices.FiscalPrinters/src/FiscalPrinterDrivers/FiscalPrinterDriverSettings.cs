using Gizmo.PointOfService.Enums.FiscalPrinters;
using Gizmo.PointOfService.Models;

namespace Gizmo.PointOfService.Devices.FiscalPrinters.FiscalPrinterDrivers
{
    /// <summary>
    /// How the register sells; indexes point into FiscalPrinterCodesResources tables.
    /// </summary>
    public class FiscalPrinterDriverSettings
    {
        /// <summary>
        /// Created non-null, so callers can set its fields without a null check.
        /// </summary>
        public FiscalPrinterSaleTypeSettings SaleType { get; set; } = new FiscalPrinterSaleTypeSettings();
    }

    /// <summary>
    /// Sale settings: an own sale of services paid in full by default.
    /// </summary>
    public class FiscalPrinterSaleTypeSettings
    {
        public KassaTypes KassaType { get; set; } = KassaTypes.Default;
        /// <summary>
        /// No initializer, so the value starts at 0.
        /// </summary>
        public int TaxSystemType { get; set; }
        public int PaymentType { get; set; } = 3;
        public int PaymentItem { get; set; } = 3;
        public int BankAgentPaymentType { get; set; }
        public int PaymentOperatorProperties { get; set; }
        public int BankPaymentOperationType { get; set; }
        public int SubAgentServicesOperation { get; set; }
        public string InnPaymentOperator { get; set; }
        public string NamePaymentOperator { get; set; }
        /// <summary>
        /// Nullable, so "not set" can be told apart from 0.
        /// </summary>
        public int? PaymentSubjectCommodityCode { get; set; }
        public int? ReceiptAttribute { get; set; }
        /// <summary>
        /// Starts as an empty cashier object rather than null.
        /// </summary>
        public FiscalPrinterCashier Agent { get; set; } = new FiscalPrinterCashier();
        public string InnManufacturer { get; set; }
        public string InnImporter { get; set; }
        public string Alpha3CountryCodeProduct { get; set; }
    }
}
