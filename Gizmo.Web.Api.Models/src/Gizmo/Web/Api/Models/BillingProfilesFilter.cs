namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the billing profiles list.
/// </summary>
public class BillingProfilesFilter : IModelFilter<BillingProfileModel>
{
    public string BillingProfileName { get; set; }

    public IEnumerable<string> Expand { get; set; }

    public ModelFilterPagination Pagination { get; set; }
}
