using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A payment method as the web API returns it.
/// </summary>
public class PaymentMethodModel : IWebApiModel
{
    public bool AvailableInClient { get; set; }

    public bool AvailableInManager { get; set; }

    public int DisplayOrder { get; set; }

    public int Id { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsEnabled { get; set; }

    public string Name { get; set; }
}
