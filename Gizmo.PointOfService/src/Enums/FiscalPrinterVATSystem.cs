namespace Gizmo.PointOfService.Enums
{
    /// <summary>
    /// VAT rate of a receipt line.
    /// </summary>
    public enum FiscalPrinterVATSystem
    {
        None = 0,
        NoVAT = None,
        Vat0 = 1,
        Vat10 = 2,
        Vat20 = 3,
        Vat110 = 4,
        Vat120 = 5,
    }
}
