namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    /// <summary>
    /// Result of checking marking codes, one entry per code.
    /// </summary>
    internal sealed class ValidationMarkingCodeResponse : CommandResponse
    {
        public ValidationMarkingCodeResult[] MarkingCodeValidation { get; set; } = System.Array.Empty<ValidationMarkingCodeResult>();
    }
}

namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    /// <summary>
    /// Outcome for one checked code.
    /// </summary>
    internal sealed class ValidationMarkingCodeResult
    {
        public string Name { get; set; } = string.Empty;
        public string BarCode { get; set; } = string.Empty;
        public bool ValidationResult { get; set; }
        public string DecryptionResult { get; set; } = string.Empty;
    }
}
