namespace Gizmo.Companion;

/// <summary>
/// Fiscal-printer settings of the companion ("FiscalPrinter" section).
/// </summary>
public class FiscalPrinterConfig
{
    /// <summary>
    /// Disconnect from the printer after every command.
    /// </summary>
    public bool AutoDisconnect { get; set; } = true;

    /// <summary>
    /// Which printer class runs the commands.
    /// </summary>
    public FiscalPrinterType PrinterType { get; set; } = FiscalPrinterType.Kkm;
}

/// <summary>
/// The printer classes the companion can drive.
/// </summary>
public enum FiscalPrinterType
{
    Kkm,
    Atol,
    Shtrih,
}
