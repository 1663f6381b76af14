using Gizmo.PointOfService.Enums;
using Gizmo.PointOfService.Enums.FiscalPrinters;

namespace Gizmo.PointOfService.Models
{
    /// <summary>
    /// One line of a receipt.
    /// </summary>
    public class POSReceiptItemEntry
    {
        public string UnitName { get; set; }

        public decimal UnitPrice { get; set; }

        public int Quantity { get; set; }

        public decimal Discount { get; set; }

        /// <summary>
        /// Cost price, printed for agent sales.
        /// </summary>
        public decimal OriginalPrice { get; set; }

        public ItemEntryType ItemType { get; set; }

        public FiscalPrinterPaymentTypes PaymentType { get; set; }

        /// <summary>
        /// Measure unit code (FFD tag 2108; 0 = piece).
        /// </summary>
        public int MeasurementUnit { get; set; }

        public TaxVatType TaxVatType { get; set; } = new TaxVatType();

        /// <summary>
        /// Marking code of a marked product; blank when the product is not marked.
        /// </summary>
        public string Mark { get; set; }

        /// <summary>
        /// Product barcode.
        /// </summary>
        public string GoodCode { get; set; }

        /// <summary>
        /// Line total: unit price times quantity less the discount.
        /// </summary>
        public decimal Total => UnitPrice * Quantity - Discount;
    }
}
