namespace Gizmo.Companion.Messaging
{
    /// <summary>
    /// Prints an X report.
    /// </summary>
    public class FiscalPrinterXReportCommandMessage : FiscalPrinterCommandMessageBase
    {
    }
}
