namespace Gizmo.PointOfService.Enums
{
    /// <summary>
    /// Shift state of a fiscal printer; the upper-case, Shift* and short names are the spellings the drivers and the server use for the same states.
    /// </summary>
    public enum FiscalPrinterShiftStatus
    {
        Closed = 0,
        CLOSED = Closed,
        Opened = 1,
        OPENED = Opened,
        Open = Opened,
        ShiftOpen = Opened,
        Expired = 2,
        CLOSED_24_OUT = Expired,
        ShiftExpired = Expired,
        ShiftNotInitialized = 3,
    }
}
