namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the invoice payment list.
/// </summary>
public class InvoicePaymentFilter
{
    public KeyValuePair<int, string> Method { get; set; }

    public DateTime PeriodEnds { get; set; }

    public DateTime PeriodStarts { get; set; }

    public string RegisterNamber { get; set; }
}
