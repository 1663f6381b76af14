using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a payment method.
/// </summary>
public class PaymentMethodModelCreate : IPaymentMethodModel
{
    /// <summary>
    /// All flags are plain bools, so any flag omitted from a request arrives as false.
    /// </summary>
    public bool AvailableInClient { get; set; }

    public bool AvailableInManager { get; set; }

    public int DisplayOrder { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsEnabled { get; set; }

    public string Name { get; set; }
}
