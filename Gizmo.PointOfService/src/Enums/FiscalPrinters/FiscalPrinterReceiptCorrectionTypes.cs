namespace Gizmo.PointOfService.Enums.FiscalPrinters
{
    /// <summary>
    /// Kind of correction receipt.
    /// </summary>
    public enum FiscalPrinterReceiptCorrectionTypes
    {
        Sale = 0,
        SaleCorrect = Sale,
        Income = Sale,
        Refund = 1,
        SaleReturnCorrect = Refund,
    }
}
