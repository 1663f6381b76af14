namespace Gizmo.PointOfService.Enums
{
    /// <summary>
    /// Tax system (СНО); the values are the bits of FFD tag 1055.
    /// </summary>
    public enum FiscalPrinterTaxSystemTypes
    {
        None = 0,
        OSN = 1,
        Osn = OSN,
        SimplifiedIncome = 2,
        Simple = SimplifiedIncome,
        SimplifiedIncomeOutcome = 4,
        SimpleWithMinus = SimplifiedIncomeOutcome,
        Imputation = 8,
        ESHN = 16,
        Eshn = ESHN,
        Patent = 32,
        PS = 64,
        KSN = 128,
        AutoSelect = -1,
    }
}
