using Gizmo.PointOfService.Enums;

namespace Gizmo.PointOfService.Devices.FiscalPrinters.VAT
{
    /// <summary>
    /// Picks the VAT rate of a receipt line from the receipt's tax system.
    /// </summary>
    public interface IVatManager
    {
        FiscalPrinterVATSystem GetVatByTaxSystem(FiscalPrinterTaxSystemTypes taxSystem);
    }
}
