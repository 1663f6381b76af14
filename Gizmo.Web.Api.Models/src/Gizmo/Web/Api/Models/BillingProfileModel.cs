using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A billing profile as the web API returns it.
/// </summary>
public class BillingProfileModel : IWebApiModel
{
    public BillingProfileRateModel DefaultRate { get; set; }

    public int Id { get; set; }

    public string Name { get; set; }

    public IEnumerable<BillingProfileRateModel> Rates { get; set; }
}
