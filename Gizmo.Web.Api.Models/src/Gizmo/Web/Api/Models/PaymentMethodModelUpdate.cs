using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a payment method.
/// </summary>
public class PaymentMethodModelUpdate : IModelIntIdentifier, IPaymentMethodModel
{
    public bool AvailableInClient { get; set; }

    public bool AvailableInManager { get; set; }

    public int DisplayOrder { get; set; }

    /// <summary>
    /// Id comes from IModelIntIdentifier. Every other member mirrors PaymentMethodModelCreate, so
    /// keep the two in step.
    /// </summary>
    public int Id { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsEnabled { get; set; }

    public string Name { get; set; }
}
