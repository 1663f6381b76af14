namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    /// <summary>
    /// Result of a fiscal check; MarkingCodeValidation lists the codes the check carried.
    /// </summary>
    internal sealed class RegisterCheckResponse : CommandResponse
    {
        public int CheckNumber { get; set; }
        public int SessionNumber { get; set; }
        public int SessionCheckNumber { get; set; }
        public string URL { get; set; } = string.Empty;
        public string QRCode { get; set; } = string.Empty;
        public decimal Cash { get; set; }
        public decimal ElectronicPayment { get; set; }
        public decimal AdvancePayment { get; set; }
        public decimal Credit { get; set; }
        public decimal CashProvision { get; set; }
        public RegisterCheckMarkingCodeValidation[] MarkingCodeValidation { get; set; } = System.Array.Empty<RegisterCheckMarkingCodeValidation>();
    }
}

namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using Gizmo.Web.Api.Kkt.Models.Output;

    /// <summary>
    /// Validation of one marking code: by the labelling system (PR) and by the register (KKT).
    /// </summary>
    internal sealed class RegisterCheckMarkingCodeValidation
    {
        public string BarCode { get; set; } = string.Empty;
        public RegisterCheckMarkingCodeValidationPR? ValidationPR { get; set; }
        public RegisterCheckMarkingCodeValidationKKT? ValidationKKT { get; set; }
    }
}
