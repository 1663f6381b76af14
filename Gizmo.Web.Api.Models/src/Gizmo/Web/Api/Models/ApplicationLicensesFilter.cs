namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the application licenses list.
/// </summary>
public class ApplicationLicensesFilter : IModelFilter<ApplicationLicenseModel>
{
    public ModelFilterPagination Pagination { get; set; }
    public string LicenseName { get; set; }
}
