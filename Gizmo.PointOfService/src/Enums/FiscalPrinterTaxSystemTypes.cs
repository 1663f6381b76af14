namespace Gizmo.PointOfService.Enums
{
    /// <summary>
    /// Tax system (СНО); the values are the bits of FFD tag 1055.
    /// </summary>
    public enum FiscalPrinterTaxSystemTypes
    {
        None = 0,
        OSN = 1,
        SimplifiedIncome = 2,
        SimplifiedIncomeOutcome = 4,
        Imputation = 8,
        ESHN = 16,
        Patent = 32,
        PS = 64,
        KSN = 128,
        AutoSelect = -1,
    }
}
