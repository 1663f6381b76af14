using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a billing profile.
/// </summary>
public class BillingProfileModelUpdate : IModelIntIdentifier, IBillingProfileModel
{
    public BillingProfileRateModel DefaultRate { get; set; }

    public int Id { get; set; }

    public string Name { get; set; }
}
