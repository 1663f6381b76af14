using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

public class InvoiceOrderCalculateModelOptions
{
    /// <summary>
    /// Order is an interface type, so any implementation of it can be assigned.
    /// </summary>
    public IOrderCalculateOptionsModel Order { get; set; }

    public List<InvoicePaymentModelCreate> Payments { get; set; }
}
