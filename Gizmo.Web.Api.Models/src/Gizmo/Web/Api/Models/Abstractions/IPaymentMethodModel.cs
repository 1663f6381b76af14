namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the payment method model and its create and update models share.
/// </summary>
public interface IPaymentMethodModel
{
    bool AvailableInClient { get; set; }

    bool AvailableInManager { get; set; }

    int DisplayOrder { get; set; }

    bool IsDeleted { get; set; }

    bool IsEnabled { get; set; }

    string Name { get; set; }
}
