namespace Gizmo.PointOfService.Enums.FiscalPrinters
{
    /// <summary>
    /// Direction of a cash transaction receipt.
    /// </summary>
    public enum FiscalPrinterTransactionTypes
    {
        Income = 0,
        IncomeCashTransaction = Income,
        Outcome = 1,
        ExpenseCashTransaction = Outcome,
    }
}
