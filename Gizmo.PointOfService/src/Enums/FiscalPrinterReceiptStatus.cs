namespace Gizmo.PointOfService.Enums
{
    /// <summary>
    /// Whether a receipt is open on the printer.
    /// </summary>
    public enum FiscalPrinterReceiptStatus
    {
        Сlosed = 0,
        ReceiptClosed = Сlosed,
        Opened = 1,
        ReceiptOpen = Opened,
    }
}
