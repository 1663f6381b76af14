namespace Gizmo.PointOfService.Enums.FiscalPrinters
{
    /// <summary>
    /// VAT rate of a line as the ATOL driver numbers it (tag 1199).
    /// </summary>
    public enum TaxVatRateTypes
    {
        Nds20 = 1,
        Nds10 = 2,
        Nds120 = 3,
        Nds110 = 4,
        Nds0 = 5,
        Ndsno = 6,
    }
}
