namespace Gizmo.PointOfService.Enums.FiscalPrinters
{
    /// <summary>
    /// Tax system of a sale.
    /// </summary>
    public enum TaxSystemTypes
    {
        None = 0,
        OSN = 1,
        SimplifiedIncome = 2,
        SimplifiedIncomeOutcome = 4,
        Imputation = 8,
        ESHN = 16,
        Patent = 32,
    }
}
