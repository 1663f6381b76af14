namespace Gizmo.PointOfService.Enums.FiscalPrinters
{
    /// <summary>
    /// Fiscal printer models driven directly by a driver.
    /// </summary>
    public enum OFDFiscalPrinters
    {
        Atol = 0,
        Atol10 = Atol,
        Shtrih = 1,
    }
}
