namespace Gizmo.PointOfService.Enums
{
    /// <summary>
    /// Whether a fiscal receipt was printed.
    /// </summary>
    public enum FiscalReceiptPrintStatus
    {
        Skipped = 0,
        Printed = 1,
    }
}
