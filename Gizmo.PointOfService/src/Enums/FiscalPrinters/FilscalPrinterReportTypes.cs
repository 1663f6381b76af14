namespace Gizmo.PointOfService.Enums.FiscalPrinters
{
    /// <summary>
    /// Report printed by a fiscal printer.
    /// </summary>
    public enum FilscalPrinterReportTypes
    {
        XReport = 0,
        X = XReport,
        ZReport = 1,
        Z = ZReport,
    }
}
