using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// An invoice payment as the web API returns it.
/// </summary>
public class InvoicePaymentModel : IWebApiModel
{
    public decimal Amount { get; set; }

    public decimal AmountReceived { get; set; }

    public DateTime? Date { get; set; }

    public int Id { get; set; }

    public int InvoiceId { get; set; }

    public int? OperatorId { get; set; }

    public int PaymentMethodId { get; set; }

    public int? RegisterId { get; set; }

    public int? ShiftId { get; set; }
}
