namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create an application executable license.
/// </summary>
public class ApplicationExecutableLicenseModelCreate
{
    public int LicenseId { get; set; }

    public int UseOrder { get; set; }
}
