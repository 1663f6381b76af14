namespace Gizmo.PointOfService.Enums
{
    /// <summary>
    /// Kind of fiscal receipt; names that mean the same operation share one value.
    /// </summary>
    public enum FiscalPrinterReceiptTypes
    {
        Sale = 0,
        Sales = Sale,
        SaleRefund = 1,
        SaleReturn = SaleRefund,
        RefundSale = SaleRefund,
        RETURN = SaleRefund,
        Refund = SaleRefund,
        ReturnOfSell = SaleRefund,
        InComing = 2,
        InComingRefund = 3,
        OutComing = 4,
        OutComingRefund = 5,
        BuyBack = 6,
        RefundBuyback = 7,
        SecurityDeposit = 8,
        ReceivedOrder = 9,
        ExpenseOrder = 10,
    }
}
