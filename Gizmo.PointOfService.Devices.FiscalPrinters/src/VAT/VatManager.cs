using Gizmo.PointOfService.Enums;

namespace Gizmo.PointOfService.Devices.FiscalPrinters.VAT
{
    /// <summary>
    /// Only the general tax system (ОСН) pays VAT, at the standard 20% rate; every simplified
    /// system sells without VAT.
    /// </summary>
    public class VatManager : IVatManager
    {
        public FiscalPrinterVATSystem GetVatByTaxSystem(FiscalPrinterTaxSystemTypes taxSystem) =>
            taxSystem == FiscalPrinterTaxSystemTypes.OSN ? FiscalPrinterVATSystem.Vat20 : FiscalPrinterVATSystem.NoVAT;
    }
}
