using Gizmo.Web.Api.Models.Abstractions;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// An invoice as the web API returns it.
/// </summary>
public class InvoiceModel : IWebApiModel
{
    public DateTime? Date { get; set; }

    public int Id { get; set; }

    public List<InvoiceModelLine> InvoiceLines { get; set; }

    public List<InvoicePaymentModel> InvoicePayments { get; set; }

    public List<InvoiceModelRefund> InvoiceRefunds { get; set; }

    public bool IsVoided { get; set; }

    public int? OperatorId { get; set; }

    public int OrderId { get; set; }

    /// <summary>
    /// Outstanding is a decimal amount, while OutstandingPoints and PointsTotal count points as
    /// ints.
    /// </summary>
    public decimal Outstanding { get; set; }

    public int OutstandingPoints { get; set; }

    public int PointsTotal { get; set; }

    /// <summary>
    /// PreTaxTotal, SubTotal, Tax, TaxTotal and Total are decimals; this type computes none of
    /// them.
    /// </summary>
    public decimal PreTaxTotal { get; set; }

    public int? RegisterId { get; set; }

    public int? ShiftId { get; set; }

    public InvoiceStatus Status { get; set; }

    public decimal SubTotal { get; set; }

    public decimal Tax { get; set; }

    public decimal TaxTotal { get; set; }

    public decimal Total { get; set; }

    public int UserId { get; set; }
}
