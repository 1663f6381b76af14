namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the application licenses list.
/// </summary>
public class ApplicationLicensesFilter
{
    public string LicenseName { get; set; }
}
