namespace Gizmo.Web.Api.Models;

public class InvoiceModelRefund
{
    public decimal Amount { get; set; }

    public DateTime? Date { get; set; }

    public int Id { get; set; }

    public int OperatorId { get; set; }

    /// <summary>
    /// RefundMethodId and OperatorId are required; register and shift ids are nullable.
    /// </summary>
    public int RefundMethodId { get; set; }

    public int? RegisterId { get; set; }

    public int? ShiftId { get; set; }
}
