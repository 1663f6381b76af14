using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a billing profile.
/// </summary>
public class BillingProfileModelCreate : IBillingProfileModel
{
    public BillingProfileRateModel DefaultRate { get; set; }

    public string Name { get; set; }
}
