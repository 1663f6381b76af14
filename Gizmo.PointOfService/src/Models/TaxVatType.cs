using Gizmo.PointOfService.Enums.FiscalPrinters;

namespace Gizmo.PointOfService.Models
{
    /// <summary>
    /// VAT rate of a receipt line.
    /// </summary>
    public class TaxVatType
    {
        public TaxVatRateTypes Type { get; set; } = TaxVatRateTypes.Ndsno;
    }
}
