namespace Gizmo.PointOfService.Enums
{
    /// <summary>
    /// Outcome of a printed document.
    /// </summary>
    public enum FiscalPrinterReceiptStates
    {
        None = 0,
        Printed = 1,
        SUCCESS = Printed,
    }
}
