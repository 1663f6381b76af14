namespace Gizmo.Web.Api.Kkt.Models.Output.Common;

/// <summary>
/// Outcome for one checked marking code.
/// </summary>
public sealed class ValidationMarkingCodeResult
{
    public string Name { get; set; } = string.Empty;
    public string BarCode { get; set; } = string.Empty;
    public bool ValidationResult { get; set; }
    public string DecryptionResult { get; set; } = string.Empty;
}
